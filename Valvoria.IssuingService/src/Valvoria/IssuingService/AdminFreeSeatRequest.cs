/*
 * Immutable record holding only a machine identifier string, compared by value.
 */
namespace Valvoria.IssuingService;

public sealed record AdminFreeSeatRequest(string MachineId);
