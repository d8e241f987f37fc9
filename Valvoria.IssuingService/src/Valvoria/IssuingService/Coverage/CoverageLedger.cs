using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Valvoria.Coverage;
using Valvoria.IssuingService.Data;

namespace Valvoria.IssuingService.Coverage
{
    /// <summary>
    /// The coverage ledger rows a <see cref="CoverageSet"/> is computed from, persisted by
    /// <c>CoverageService</c>. The ledger is append-only: its grant rows are immutable, and walking
    /// it is deterministic, so the set is recomputed per update — no persisted derived table.
    /// </summary>
    public static class CoverageLedger
    {
        /// <summary>
        /// The active grants — not a revocation row and not revoked — in creation order.
        /// </summary>
        public static IReadOnlyList<CoverageGrant> ActiveGrants(IEnumerable<CoverageGrant> ledger)
        {
            // The ledger is walked twice, once for revocations and once for grants, so it is
            // materialized first. This keeps a lazy query from running twice.
            var rows = ledger as IList<CoverageGrant> ?? ledger.ToList();
            // A revocation takes effect whatever its position in the ledger. It also removes
            // grants that come after it in creation order if they have the same id.
            var revoked = new HashSet<System.Guid>(
                rows.Where(g => g.RevokesGrantId != null).Select(g => g.RevokesGrantId!.Value));
            // Where preserves input order, so the creation order the caller supplied is the order
            // of the active list.
            return rows.Where(g => g.RevokesGrantId == null && !revoked.Contains(g.Id)).ToList();
        }

        /// <summary>
        /// Computes the wire coverage set from the active ledger rows via the library constructors.
        /// Not configured maps to <see cref="CoverageSet.NotConfigured"/> — the empty set, so every
        /// update's covered predicate is false and the entitlement clause stands alone.
        /// </summary>
        public static CoverageSet ToCoverageSet(bool configured, CoverageMode mode, IEnumerable<CoverageGrant> ledger)
        {
            // When coverage is not configured, the grants are ignored entirely, even if the ledger
            // has rows.
            if (!configured) return CoverageSet.NotConfigured();
            var grants = ActiveGrants(ledger).Select(ToGrant).ToList();
            return new CoverageSet(mode, grants, false);
        }

        /// <summary>Builds the wire grant from a ledger row via the library constructors.</summary>
        public static Grant ToGrant(CoverageGrant row)
        {
            // A stored version that does not parse is treated as absent, the same way the request
            // path treats it. This means a bad row widens coverage instead of failing the set.
            SemVer? min = SemVer.TryParse(row.MinVersion, out var m) ? m : null;
            SemVer? maxExcl = SemVer.TryParse(row.MaxExclVersion, out var x) ? x : null;
            VersionRange? versions = min is not null || maxExcl is not null
                ? new VersionRange(min, maxExcl)
                : null;
            return new Grant(
                versions,
                ParseDates(row.DatesJson),
                row.Channel,
                Enum.TryParse<GrantReason>(row.Reason, ignoreCase: true, out var r) ? r : GrantReason.Other,
                row.SourceRef,
                true);
        }

        /// <summary>
        /// Parses the ledger's stored wire dates: a JSON array of <c>{"from":..,"to":..}</c> where an
        /// absent/null member is an open end. Invalid dates are treated as absent.
        /// </summary>
        public static List<DateInterval> ParseDates(string? json)
        {
            var list = new List<DateInterval>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            // Malformed JSON throws a JsonException here. Only a non-array root is forgiven.
            using var doc = JsonDocument.Parse(json!);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
            foreach (var d in doc.RootElement.EnumerateArray())
            {
                // GetString throws when "from" or "to" is present but is not a string or null, for
                // example a number.
                var from = d.TryGetProperty("from", out var f) && CalendarDate.TryParse(f.GetString(), out var fd)
                    ? (CalendarDate?)fd : null;
                var to = d.TryGetProperty("to", out var t) && CalendarDate.TryParse(t.GetString(), out var td)
                    ? (CalendarDate?)td : null;
                // Unlike the wire parser, this one keeps a member with neither end as an unbounded
                // interval. DeriveSupportUntilUtc relies on such members to detect an open end.
                list.Add(new DateInterval(from, to));
            }
            return list;
        }

        /// <summary>Serializes a wire date set for the ledger's <c>DatesJson</c> column.</summary>
        public static string SerializeDates(IEnumerable<DateInterval> dates)
        {
            using var ms = new System.IO.MemoryStream();
            // The writer must be disposed, which flushes it, before the stream is read. That is
            // why it sits in an inner using block.
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartArray();
                foreach (var d in dates)
                {
                    w.WriteStartObject();
                    // An open end is omitted instead of written as null. ParseDates reads an
                    // absent property the same as a null one.
                    if (d.FromInclusive is { } from) w.WriteString("from", from.ToString());
                    if (d.ToInclusive is { } to) w.WriteString("to", to.ToString());
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// The derived <c>supportUntil</c> (UTC midnight): the greatest <c>toInclusive</c>
        /// over the active grants IF the ledger is leak-free — at least one date-set member and none with
        /// an open end. Otherwise null (the lifetime-grant convention).
        /// </summary>
        public static System.DateTime? DeriveSupportUntilUtc(IEnumerable<CoverageGrant> ledger)
        {
            CalendarDate? max = null;
            bool any = false, open = false;
            foreach (var g in ActiveGrants(ledger))
                foreach (var d in ParseDates(g.DatesJson))
                {
                    // A grant with no dates contributes nothing, so a ledger mixing dated grants
                    // with one unbounded grant still gets a date here.
                    any = true;
                    if (d.ToInclusive is not { } to) { open = true; continue; }
                    if (max is null || to > max) max = to;
                }
            // One open end anywhere makes support unbounded. For example, members ending
            // 2025-06-30 and 2026-01-31 give 2026-01-31T00:00Z, but adding a member with no end
            // gives null.
            if (!any || open || max is not { } m) return null;
            return new System.DateTime(m.Year, m.Month, m.Day, 0, 0, 0, DateTimeKind.Utc);
        }
    }
}
