namespace Valvoria.IssuingService.Services;

/// <summary>Phase of a store move (<see cref="DatabaseMigrationService"/>); Idle until a move starts.</summary>
public enum MoveState
{
    Idle,
    Testing,
    Dumping,
    Restoring,
    Verifying,
    Finalizing,
    Succeeded,
    Failed,
}
