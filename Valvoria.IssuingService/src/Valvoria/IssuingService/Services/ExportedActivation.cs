using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

/// <summary>One row as exported: a customer's activated devices with opaque machine ids. Emails are NEVER part
/// of the export model — this is a compile-time guarantee, not a convention.</summary>
public sealed record ExportedActivation(string MachineId, string FirstSeenUtc, string LastSeenUtc);
