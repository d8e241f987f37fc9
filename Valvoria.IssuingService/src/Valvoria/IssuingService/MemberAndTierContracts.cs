/*
 * Defines the JSON request bodies for a member update and a product-tier upsert, with
 * System.Text.Json mapping each property to the key in its JsonPropertyName attribute.
 */
using System.Text.Json.Serialization;

namespace Valvoria.IssuingService;

/// <summary>
/// Every field is nullable and defaults to null, so a body may carry any subset of enabled, role
/// and name, and an omitted key comes through as null.
/// </summary>
public sealed record UpdateMemberRequest([property: JsonPropertyName("enabled")] bool? Enabled = null, [property: JsonPropertyName("role")] string? Role = null, [property: JsonPropertyName("name")] string? Name = null);

/// <summary>
/// The coverage-policy block as sent on the wire.
/// </summary>
public sealed record CoveragePolicyInput(
    [property: JsonPropertyName("preset")] string Preset,
    [property: JsonPropertyName("major")] int? Major = null,
    [property: JsonPropertyName("periodMonths")] int? PeriodMonths = null,
    [property: JsonPropertyName("channel")] string? Channel = null);

/// <summary>
/// Name, Seats and Entitlements have no defaults, so code constructing this record must pass them,
/// though Seats may be null; the credit fields and CoveragePolicy default to null.
/// </summary>
public sealed record UpsertProductTierRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("seats")] int? Seats,
    [property: JsonPropertyName("entitlements")] Dictionary<string, string> Entitlements,
    [property: JsonPropertyName("creditAllowance")] long? CreditAllowance = null,
    [property: JsonPropertyName("creditUnit")] string? CreditUnit = null,
    [property: JsonPropertyName("creditCadence")] string? CreditCadence = null,
    [property: JsonPropertyName("creditOveragePolicy")] string? CreditOveragePolicy = null,
    [property: JsonPropertyName("coveragePolicy")] CoveragePolicyInput? CoveragePolicy = null);
