/*
 * Immutable records holding SMTP sender settings, an enabled flag and recipients per event, and a
 * test-message recipient.
 */
namespace Valvoria.IssuingService;

public sealed record AlertSmtpRequest(bool Enabled, string? Host, int Port, string? User, string? Password, string? FromAddress, string? FromName, bool UseSsl);
public sealed record AlertRuleRequest(string Event, bool Enabled, string? Recipients);
public sealed record AlertTestRequest(string? To);
