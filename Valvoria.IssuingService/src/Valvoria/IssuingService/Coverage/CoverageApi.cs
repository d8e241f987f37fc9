using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Valvoria.Coverage;
using Valvoria.IssuingService.Data;

namespace Valvoria.IssuingService.Coverage
{
    /// <summary>
    /// The request body for POST /v1/coverage/grants. Wire-shape only: the handler maps it
    /// into a grant through the <see cref="Valvoria.Coverage"/> constructor.
    /// </summary>
    public sealed record CoverageGrantRequest(
        string? MinVersion,
        string? MaxExclVersion,
        CoverageDateInput[]? Dates,
        string? Channel,
        string? Reason,
        string? SourceRef);

    /// <summary>One calendar window on the wire; <c>YYYY-MM-DD</c> or null for an open end.</summary>
    public sealed record CoverageDateInput(string? From, string? To);

    /// <summary>POST /v1/coverage/revocations: revokes the named grant.</summary>
    public sealed record CoverageRevokeRequest([Required] System.Guid GrantId);

    /// <summary>
    /// The POST /v1/coverage/grants response: the recorded grant and the resulting
    /// <c>coverageSeq</c>. A null <c>coverageSeq</c> means the response was for a DRY RUN
    /// (nothing was recorded).
    /// </summary>
    public sealed record CoverageGrantResponse(CoverageGrantView Grant, long? CoverageSeq, bool? DryRun);

    /// <summary>
    /// One ledger row on the wire — the wire grant plus ledger bookkeeping. A date-set member
    /// with a null <see cref="From"/> (or <see cref="To"/>) equals from the dawn of time (or forever).
    /// </summary>
    public sealed record CoverageGrantView(
        string Id,
        string? MinVersion,
        string? MaxExclVersion,
        CoverageDateInput[] Dates,
        string? Channel,
        string Reason,
        string? SourceRef,
        string CreatedAt,
        bool Active);

    /// <summary>
    /// The GET /v1/coverage response: the mode, coverageSeq and derived supportUntil, the active grants
    /// (the effective coverage right now), and the full ledger (grants + revocations).
    /// </summary>
    public sealed record CoverageStateView(
        bool Configured,
        string Mode,
        long CoverageSeq,
        string? SupportUntil,
        CoverageGrantView[] ActiveGrants,
        CoverageGrantView[] Ledger);

    /// <summary>
    /// Maps between the ledger rows and the wire records. Both ParseDates methods treat bad dates
    /// as open ends and do not reject them.
    /// </summary>
    public static class CoverageApi
    {
        public static CoverageGrantView MapGrant(CoverageGrant g, bool active) =>
            new(
                g.Id.ToString(),
                g.MinVersion,
                g.MaxExclVersion,
                CoverageLedger.ParseDates(g.DatesJson)
                    .Select(d => new CoverageDateInput(
                        d.FromInclusive?.ToString(),
                        d.ToInclusive?.ToString()))
                    .ToArray(),
                g.Channel,
                g.Reason,
                g.SourceRef,
                g.CreatedAt.ToUniversalTime().ToString("O"),
                active);

        public static CoverageStateView MapState(CoverageService.CoverageView v)
        {
            // The active set is hashed once, so marking each ledger row costs one lookup and not a
            // scan of the active list.
            var activeIds = new HashSet<System.Guid>(v.ActiveGrants.Select(g => g.Id));
            // Revocation rows have no wire shape of their own, so the ledger view lists only grant
            // rows. A revoked grant shows up with Active false.
            var ledger = v.Ledger
                .Where(g => g.RevokesGrantId == null)
                .Select(g => MapGrant(g, activeIds.Contains(g.Id)))
                .ToArray();
            // Any mode other than Unenforced is reported as "enforced".
            return new(
                v.Configured,
                v.Mode == CoverageMode.Unenforced ? "unenforced" : "enforced",
                v.Seq,
                v.SupportUntilUtc?.ToString("O"),
                v.ActiveGrants.Select(g => MapGrant(g, true)).ToArray(),
                ledger);
        }

        /// <summary>
        /// Parses wire dates; an end that is not valid <c>YYYY-MM-DD</c> is treated as open, and a
        /// member with neither end is dropped.
        /// </summary>
        public static List<DateInterval> ParseDates(CoverageDateInput[]? dates)
        {
            var list = new List<DateInterval>();
            if (dates is null) return list;
            // An entry whose ends both fail to parse is dropped. The stored-ledger parser keeps
            // such an entry as an interval open at both ends.
            foreach (var d in dates)
            {
                var from = CalendarDate.TryParse(d.From, out var f) ? (CalendarDate?)f : null;
                var to = CalendarDate.TryParse(d.To, out var t) ? (CalendarDate?)t : null;
                // A member that has only one end survives and stays open on the other side. For
                // example, From "2024-13-01" with To "2025-01-31" becomes an interval with no
                // start.
                if (from is not null || to is not null)
                    list.Add(new DateInterval(from, to));
            }
            return list;
        }

        /// <summary>Parses a reason; anything unrecognized is <see cref="GrantReason.Other"/>.</summary>
        public static GrantReason ParseReason(string? s) =>
            System.Enum.TryParse<GrantReason>(s, ignoreCase: true, out var r) ? r : GrantReason.Other;

        /// <summary>
        /// Builds an active wire grant from the request body via the <see cref="Valvoria.Coverage"/>
        /// constructor; versions that do not parse are treated as absent.
        /// </summary>
        public static Grant GrantFromRequest(CoverageGrantRequest req)
        {
            // A version that does not parse becomes null and so unbounds that side, instead of
            // failing the request.
            SemVer? min = SemVer.TryParse(req.MinVersion, out var m) ? m : null;
            SemVer? maxExcl = SemVer.TryParse(req.MaxExclVersion, out var x) ? x : null;
            // When neither bound parses, the result is no version constraint at all and not an
            // empty range.
            VersionRange? versions = min is not null || maxExcl is not null
                ? new VersionRange(min, maxExcl)
                : null;
            // A blank channel means any channel. Padding is trimmed so that " beta " and "beta"
            // record the same value.
            var channel = string.IsNullOrWhiteSpace(req.Channel) ? null : req.Channel!.Trim();
            return new Grant(
                versions,
                ParseDates(req.Dates),
                channel,
                ParseReason(req.Reason),
                string.IsNullOrWhiteSpace(req.SourceRef) ? null : req.SourceRef!.Trim(),
                recognised: true);
        }
    }
}
