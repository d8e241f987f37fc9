/*
 * Per-tenant SMTP connection and sender settings for alert emails; a new row starts disabled,
 * using port 587 with SSL on and sender name Valvoria.
 */
namespace Valvoria.IssuingService.Data;

/// <summary>Per-tenant SMTP settings for alert emails.</summary>
public sealed class AlertSmtpConfig
{
    public string TenantId { get; set; } = "default";

    public bool Enabled { get; set; }

    public string Host { get; set; } = "";

    /// <summary>
    /// 587 is the standard SMTP submission port.
    /// </summary>
    public int Port { get; set; } = 587;

    public string? User { get; set; }

    /// <summary>Encrypted SMTP password.</summary>
    public string? PasswordEnc { get; set; }

    public string FromAddress { get; set; } = "";

    public string FromName { get; set; } = "Valvoria";

    public bool UseSsl { get; set; } = true;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
