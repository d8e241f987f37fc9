/*
 * Carries one audit entry as seven read-only strings, and two entries are equal when every field
 * matches.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services
{
    public sealed record AuditView(
        string Id,
        string ActorId,
        string ActorName,
        string Action,
        string Target,
        string Detail,
        string At);
}
