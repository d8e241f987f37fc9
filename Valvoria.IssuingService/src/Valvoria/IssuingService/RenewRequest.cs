namespace Valvoria.IssuingService;

// DTO for renewal requests
public sealed record RenewRequest(string ExpiryUtc, int? AddMonths, int? Seats);
