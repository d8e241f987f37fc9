using System.Net.Http;
using Valvoria.Coverage;
using Valvoria.Licensing;

namespace Valvoria.Client;

public sealed partial class ValvoriaClient
{
    /// <summary>What the cached, clock-independent coverage signal says about the entitled version.
    /// The last signed answer from the server persists in local state. Cache read only; no network I/O.</summary>
    public CoverageInfo GetCoverage()
    {
        var info = Validate(out _);
        return CoverageFromCache(info);
    }

    /// <summary>Coverage from the persisted signed block for this license, usable even when the
    /// license itself validated (e.g. from the ambient file).</summary>
    private CoverageInfo CoverageFromCache(LicenseInfo info)
    {
        if (!info.IsValid) return CoverageInfo.Unavailable;
        var id = !string.IsNullOrEmpty(info.LicenseId) ? info.LicenseId! : "anon:" + info.Product + ":" + info.Licensee;
        var state = LocalLicenseState.Read(LocalStatePath);
        if (!state.Licenses.TryGetValue(id, out var entry) || string.IsNullOrEmpty(entry.CoverageBlock))
            return CoverageInfo.Unavailable;
        var verify = CoverageBlock.Verify(entry.CoverageBlock!, TrustedCoverageKeys(), highestSeenSeq: entry.CoverageSeq,
                                          expectedLicenseId: info.LicenseId, expectedProduct: _options.Product);
        // minSeq rejects a block older than the last accepted one, so an older signed block can't
        // be swapped back in.
        if (!verify.Ok || verify.Content == null) return CoverageInfo.Unavailable; // tampering can't press Covered
        return CoverageInfo.From(verify.Content);
    }

    private CoverageBuildInfo BuildInfo => _options.CoverageBuild ?? CoverageBuildInfo.Current;

    private LicenseInfo AttachCoverage(LicenseInfo info)
    {
        // Layer the build self-assessment ONLY when requireCoverage is true and the license is
        // valid; otherwise unchanged. Skipping when requireCoverage is false also avoids
        // the entitlementDate clock read for untouched installs.
        var b = BuildInfo;
        // An unparseable build version leaves the license unchanged instead of marking it
        // uncovered.
        if (!info.IsValid || !b.RequireCoverage || !SemVer.TryParse(b.Version, out var v)) return info;
        // A fixed entitlement date in the build takes priority over the clock, so coverage does
        // not shift with the system time.
        var today = b.EntitlementDate ?? TodayCalendar();
        return info.WithCoverage(CoverageFromCache(info).Decide(v, today, b.Channel));
    }

    /// <summary>Does this product version's code fall under the newest coverage the license bought?
    /// Cache read only, no network I/O. A product with no coverage feature is uniformly covered;
    /// Unavailable and NotCovered say no. channel: null means "the client's CoverageBuildInfo.Channel".</summary>
    public bool IsCovered(string version, string? entitlementDate = null, string? channel = null)
    {
        if (!SemVer.TryParse(version, out var v)) return false;
        var info = GetCoverage();
        if (!info.Available) return false;
        // A product with no coverage configured is treated as covered, but only when a verified
        // block says so.
        if (info.IsNotConfigured) return true;
        var b = BuildInfo;
        // An unparseable or missing date argument falls back silently to the build date, then to
        // today.
        var on = !CalendarDate.TryParse(entitlementDate, out var d) ? b.EntitlementDate ?? TodayCalendar() : d;
        var ch = channel ?? b.Channel;
        var status = info.Decide(v, on, ch).Status;
        return status == CoverageStatus.Covered || status == CoverageStatus.NotConfigured;
    }

    /// <summary>
    /// Ask the server whether the entitled version covers the build's code. Network call with a bounded
    /// (~6s) refresh when the cached signal says not-covered; the local answer still comes back if the
    /// call fails. version: null means "the build's ValvoriaCoverageVersion"; neither one -> ArgumentException.
    /// </summary>
    public async Task<CoverageCheckResult> CheckCoverageAsync(
        string? version = null, string? entitlementDate = null, CancellationToken ct = default)
    {
        var b = BuildInfo;
        if (!SemVer.TryParse(version ?? b.Version, out var v))
            throw new ArgumentException("No version to check. Pass a version, or embed ValvoriaCoverageVersion in the build.", nameof(version));
        var d = !CalendarDate.TryParse(entitlementDate, out var x) ? b.EntitlementDate ?? TodayCalendar() : x;
        var ch = b.Channel;

        // Each Decide call re-runs full validation and reads the state file, so before and after
        // see any refresh the call wrote.
        var before = Decide(v, d, ch);
        if (before.Status == CoverageStatus.Covered) return CoverageCheckResult.Covered(before.NewestCovered);
        if (before.Status == CoverageStatus.NotConfigured) return CoverageCheckResult.NotConfigured();

        // The refresh only runs when the cached answer is not Covered or NotConfigured, so covered
        // installs make no network call.
        var refreshed = await TryRefreshAsync(ct).ConfigureAwait(false);
        var after = Decide(v, d, ch);
        return after.Status switch
        {
            CoverageStatus.Covered => CoverageCheckResult.Covered(after.NewestCovered, refreshed),
            CoverageStatus.NotConfigured => CoverageCheckResult.NotConfigured(refreshed),
            CoverageStatus.NotCovered => CoverageCheckResult.NotCovered(after.Reason, after.NewestCovered, refreshed),
            _ => CoverageCheckResult.UnavailableOffline(refreshed)
        };
    }

    private async Task<bool> TryRefreshAsync(CancellationToken ct)
    {
        var cached = Validate();
        if (!cached.IsValid || string.IsNullOrEmpty(cached.LicenseId) || string.IsNullOrEmpty(_options.ServiceUrl)) return false;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source keeps caller cancellation working while capping the refresh at six
            // seconds.
            cts.CancelAfter(TimeSpan.FromSeconds(CoverageRefreshTimeoutSeconds));
            // The license id is sent as the license key, so this refresh assumes the two are the
            // same value.
            var refreshed = await ActivateAsync(cached.LicenseId!, cts.Token).ConfigureAwait(false);
            return refreshed.IsValid;
        }
        catch { return false; }
    }

    private IReadOnlyList<string> TrustedCoverageKeys()
    {
        var keys = new List<string>();
        if (!string.IsNullOrWhiteSpace(_options.PublicKeyBase64)) keys.Add(_options.PublicKeyBase64);
        foreach (var extra in _options.AdditionalPublicKeysBase64)
            if (!string.IsNullOrWhiteSpace(extra)) keys.Add(extra);
        return keys;
    }

    /// <summary>Manually ingest a coverage block from other tooling. Signed-by-a-trusted-key only;
    /// stored in local state when accepted.</summary>
    public CoverageVerifyResult ImportCoverageBlock(string envelopeJson)
    {
        var verified = CoverageBlock.Verify(envelopeJson, TrustedCoverageKeys());
        // Blocks with no trusted signature are returned to the caller as is and never reach local
        // state.
        if (!verified.Ok || verified.Content == null) return verified;      // no trusted key -> rejected
        var state = LocalLicenseState.Read(LocalStatePath);
        // Stored under the block's own license id, which may differ from the anon key used for
        // licenses without an id.
        var entry = state.GetOrAdd(verified.Content.LicenseId);
        var stored = CoverageStore.Ingest(entry, envelopeJson, TrustedCoverageKeys(),
                                          expectLicenseId: verified.Content.LicenseId,
                                          expectProduct: verified.Content.Product);
        if (stored.Ok) state.Write(LocalStatePath);
        return stored;
    }

    /// <summary>Ingest a signed coverage block riding a successful activate/validate response.
    /// Store failures (wrong/rotated key, wrong product or licenseId, stale) are silently ignored:
    /// they must never break an otherwise-valid license.</summary>
    private void IngestCoverageBlock(LicenseInfo info, string? envelope)
    {
        if (string.IsNullOrEmpty(envelope) || !info.IsValid) return;
        try
        {
            var id = !string.IsNullOrEmpty(info.LicenseId) ? info.LicenseId! : "anon:" + info.Product + ":" + info.Licensee;
            var state = LocalLicenseState.Read(LocalStatePath);
            var entry = state.GetOrAdd(id);
            // The result is ignored; the state is written either way, and any rejection leaves the
            // entry as CoverageStore left it.
            CoverageStore.Ingest(entry, envelope, TrustedCoverageKeys(),
                                 expectLicenseId: info.LicenseId, expectProduct: _options.Product);
            state.Write(LocalStatePath);
        }
        catch { /* best effort: bad blocks are ignored, never fatal */ }
    }

    /// <summary>
    /// Uses the UTC clock, so the calendar day can differ from the local day near midnight.
    /// </summary>
    private CalendarDate TodayCalendar() { var n = Now(); return new CalendarDate(n.Year, n.Month, n.Day); }

    private CoverageDecision Decide(SemVer version, CalendarDate on, string? channel) => GetCoverage().Decide(version, on, channel);
}
