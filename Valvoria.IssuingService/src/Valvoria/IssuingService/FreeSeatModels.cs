namespace Valvoria.IssuingService;

/// <summary>Holder-initiated release of the caller's own machine seat.</summary>
public sealed record FreeSeatRequest(string Key, string MachineId, string Product);

/// <summary>Outcome of a holder-initiated seat release ("ok" or "not_found").</summary>
public sealed record FreeSeatResponse(string Status);
