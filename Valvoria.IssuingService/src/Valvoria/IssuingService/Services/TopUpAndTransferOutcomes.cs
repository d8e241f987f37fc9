/*
 * Immutable result records for top-ups and transfers, with resulting balances and an idempotency
 * flag.
 */
namespace Valvoria.IssuingService.Services;

public sealed record TopUpOutcome(string Status, long Balance, long Added, bool Idempotent);
public sealed record TransferOutcome(string Status, long SourceBalance, long DestBalance, long Amount, bool Idempotent);
