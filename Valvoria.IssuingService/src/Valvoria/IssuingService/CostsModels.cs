using System.Text.Json.Serialization;

namespace Valvoria.IssuingService;

/// <summary>Request body for setting the credit cost of an action.</summary>
public sealed record SetActionCostRequest(string Action, long Credits, string? PoolName = null);

/// <summary>Per-action credit cost for one product.</summary>
public sealed record ActionCostView(
    string Product,
    string Action,
    long Credits,
    string? PoolName,
    string UpdatedAt);
