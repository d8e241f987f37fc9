using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>A device binding (installation + seat).</summary>
public sealed class Activation
{
    /// <summary>
    /// Guid key generated at construction.
    /// </summary>
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// References License.Id, with the same 64-character limit.
    /// </summary>
    [MaxLength(64)] public string LicenseId { get; set; } = "";

    /// <summary>Installation identifier.</summary>
    [MaxLength(128)] public string MachineId { get; set; } = "";

    /// <summary>Host OS platform the call was made from, when reported.</summary>
    [MaxLength(64)] public string? Os { get; set; }

    /// <summary>Host machine name the call was made from, when reported.</summary>
    [MaxLength(128)] public string? Hostname { get; set; }

    /// <summary>Product version the call was made from, when reported.</summary>
    [MaxLength(64)] public string? AppVersion { get; set; }

    /// <summary>
    /// The activate request's source IP, for display only.
    /// </summary>
    [MaxLength(64)] public string? Ip { get; set; }

    /// <summary>Geolocated country name for <see cref="Ip"/>; null when unknown/unresolvable.</summary>
    [MaxLength(120)] public string? Country { get; set; }

    /// <summary>Geolocated city for <see cref="Ip"/>; null when unknown/unresolvable.</summary>
    [MaxLength(160)] public string? City { get; set; }

    /// <summary>
    /// FirstSeen and LastSeen both default to construction time, so a new activation starts with
    /// them equal to within a tick.
    /// </summary>
    public DateTime FirstSeen { get; set; } = DateTime.UtcNow;

    /// <summary>Whether the activation is in the offline state.</summary>
    public bool Offline { get; set; }

    /// <summary>
    /// Lease expiry for an offline activation; null on online activations.
    /// </summary>
    public DateTime? LeaseExpiresUtc { get; set; }

    public DateTime LastSeen { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Required navigation. null! only silences the nullable warning; the value is null until EF
    /// Core loads it or the caller sets it.
    /// </summary>
    public License License { get; set; } = null!;
}
