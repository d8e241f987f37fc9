namespace Valvoria.IssuingService;

/// <summary>Request body for a client balance lookup by key.</summary>
public sealed record ClientBalanceRequest(string Key, string Product, string? Pool = null);

/// <summary>Request reporting the credits consumed from a block balance.</summary>
public sealed record ReconcileBlockRequest(long Consumed);
