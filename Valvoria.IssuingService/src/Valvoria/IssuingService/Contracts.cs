/*
 * Declares immutable positional request records whose optional members default to null, so callers
 * can set only the fields they need.
 */
namespace Valvoria.IssuingService;

public sealed record CreateTenantRequest(
    string Name,
    string Slug,
    string Plan,
    string? OwnerEmail = null,
    string? RenewsUtc = null,
    string? Status = null);

/// <summary>
/// Every member is nullable and defaults to null, so an instance built with no arguments carries no
/// values at all.
/// </summary>
public sealed record UpdateTenantRequest(
    bool? Enabled = null,
    string? Plan = null,
    string? RenewsUtc = null,
    string? Status = null);

public sealed record RenameWorkspaceRequest(
    string Name,
    string? LogoUrl = null,
    bool? Onboarded = null);

public sealed record UpgradeCheckoutRequest(string Plan, string Cycle);

public sealed record OfflineLeaseRequest(string? MachineId, int? Days);

public sealed record DeactivateMachineRequest(string? MachineId);

public sealed record ImportSigningKeyRequest(string PrivateKeyPkcs8Base64);
