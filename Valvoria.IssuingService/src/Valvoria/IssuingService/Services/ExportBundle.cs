/*
 * Immutable record bundling an export's timestamp string, caller-supplied counts, and exported
 * licenses.
 */
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

public sealed record ExportBundle(string ExportedAtUtc, int LicenseCount, int ActivationCount, ExportedLicense[] Licenses);
