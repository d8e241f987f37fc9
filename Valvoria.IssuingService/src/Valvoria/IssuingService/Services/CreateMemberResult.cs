/*
 * Pairs a TeamMemberView with a token string as one result value.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Member and Token are init-only and both take part in record equality.
/// </summary>
public sealed record CreateMemberResult(TeamMemberView Member, string Token);
