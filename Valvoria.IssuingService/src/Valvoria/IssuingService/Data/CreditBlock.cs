using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// A block of credits released from one pool to a machine, later reconciled with what was consumed.
/// </summary>
public sealed class CreditBlock
{
    [Key] public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Owning tenant.</summary>
    [MaxLength(64)] public string TenantId { get; set; } = "default";

    /// <summary>
    /// References CreditPool.Id of the pool the credits were released from.
    /// </summary>
    public Guid PoolId { get; set; }

    /// <summary>Credits in the block.</summary>
    public long Amount { get; set; }

    [MaxLength(64)] public string? MachineId { get; set; }

    public DateTime IssuedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Block expiry.</summary>
    public DateTime? ExpiresUtc { get; set; }

    /// <summary>
    /// Null until the block is reconciled.
    /// </summary>
    public DateTime? ReconciledUtc { get; set; }

    /// <summary>
    /// What the machine used out of Amount, known after reconciliation. Example: Amount 100 with
    /// Consumed 60 leaves 40 unspent.
    /// </summary>
    public long? Consumed { get; set; }
}
