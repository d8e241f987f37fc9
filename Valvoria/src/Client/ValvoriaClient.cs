using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Valvoria.Coverage;
using Valvoria.Crypto;
using Valvoria.Entitlements;
using Valvoria.Licensing;
using Valvoria.NodeLock;

namespace Valvoria.Client;

/// <summary>
/// Offline license client for desktop/CLI/IDE products. Creates a fingerprint, loads a stored,
/// embedded, or explicit license string, validates it against an embedded Valvoria public key,
/// optionally activates against an issuing service, and reports the paid tier.
/// </summary>
/// <remarks>
/// <para>Validation never opens a session at the issuing service; a valid lease is verified locally, so the
/// product works for the whole session without a wire dependency once activated. Validation is offline.
/// There is no DRM or anti-tamper claim.</para>
/// </remarks>
public sealed partial class ValvoriaClient
{
    private readonly ValvoriaOptions _options;
    private readonly List<RsaPublicKey> _publicKeys;
    private readonly HashSet<string> _revokedIds;
    private const int CoverageRefreshTimeoutSeconds = 6;

    /// <summary>The platform-standard path a product reads its license from by default (no path parameter).</summary>
    public string DefaultPath => _options.DefaultLicensePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvoria", _options.Product, "license.json");

    /// <summary>The platform-standard path the verified offline lease is cached at.</summary>
    public string LeaseCachePath => _options.LeaseCachePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvoria", _options.Product, "lease.json");

    private ValvoriaClient(ValvoriaOptions options, List<RsaPublicKey> publicKeys, HashSet<string> revokedIds)
    {
        _options = options;
        _publicKeys = publicKeys;
        _revokedIds = revokedIds;
    }

    /// <summary>Create a client from embedded configuration.</summary>
    /// <param name="options">Embedded product key, product, edition paths, and optional service URL.</param>
    public static ValvoriaClient Initialize(ValvoriaOptions options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));
        if (string.IsNullOrWhiteSpace(options.PublicKeyBase64))
            throw new ArgumentException("ValvoriaOptions.PublicKeyBase64 is required.", nameof(options));
        var keys = new List<RsaPublicKey> { RsaPublicKey.FromSubjectPublicKeyInfoBase64(options.PublicKeyBase64) };
        foreach (var extra in options.AdditionalPublicKeysBase64)
            if (!string.IsNullOrWhiteSpace(extra)) keys.Add(RsaPublicKey.FromSubjectPublicKeyInfoBase64(extra));
        return new ValvoriaClient(options, keys, BuildRevokedSet(options, keys));
    }

    /// <summary>Parse, verify, and split the revocation list from inline JSON or a path. Empty set on any failure.
    /// The list is trusted only when signed by the embedded key AND scoped to this product.</summary>
    private static HashSet<string> BuildRevokedSet(ValvoriaOptions options, List<RsaPublicKey> keys)
    {
        var empty = new HashSet<string>(StringComparer.Ordinal);
        string? json = options.RevocationListJson;
        if (string.IsNullOrWhiteSpace(json) && !string.IsNullOrWhiteSpace(options.RevocationListPath))
        {
            // A missing or unreadable file is just "no list"; the offline path never throws.
            try { if (File.Exists(options.RevocationListPath!)) json = File.ReadAllText(options.RevocationListPath!); }
            catch { return empty; }
        }
        if (string.IsNullOrWhiteSpace(json)) return empty;
        RevocationList list;
        try { list = RevocationList.Parse(json!); }
        catch { return empty; }                       // malformed -> empty set, no warning, no throw
        if (!list.Verify(keys)) return empty;         // unsigned / broken signature -> ignore entirely
        // Product binding (only when both sides know it): a list for another product does nothing here.
        if (!string.IsNullOrEmpty(options.Product) && !string.IsNullOrEmpty(list.Product)
            && !string.Equals(list.Product, options.Product, StringComparison.OrdinalIgnoreCase))
            return empty;
        return list.ToSet();
    }

    /// <summary>
    /// Validate using the embedded public key and configured license source.
    /// Tries the explicit string, the configured file, the environment variable, config, and the default
    /// path; the first valid license wins. Falls back to a valid cached online lease, then a free-tier result.
    /// </summary>
    public LicenseInfo Validate()
    {
        var info = Validate(out _);
        return AttachCoverage(info);
    }

    private LicenseValidationOptions BuildValidationOptions() => new()
    {
        ExpectedProduct = string.IsNullOrEmpty(_options.Product) ? null : _options.Product,
        MachineComponents = _options.MachineComponents,
        NodeLockTolerance = _options.NodeLockTolerance,
        UtcNow = _options.UtcNow
    };

    /// <summary>
    /// Validate and also report which source produced the result.
    /// </summary>
    public LicenseInfo Validate(out LicenseSourceKind source)
    {
        var validation = BuildValidationOptions();

        // 1. Explicit license string wins over everything.
        if (!string.IsNullOrWhiteSpace(_options.LicenseString))
        {
            source = LicenseSourceKind.ExplicitString;
            // An explicit string is final even when invalid: no ambient source or cached lease is
            // tried after it.
            return PostProcess(ValidateJson(_options.LicenseString!, validation));
        }
        // 2. Explicit license file path.
        if (!string.IsNullOrWhiteSpace(_options.LicenseFilePath))
        {
            // An explicit path is final too; a missing or unreadable file yields NoLicense rather
            // than falling through to other sources.
            source = LicenseSourceKind.ExplicitFile;
            return PostProcess(ValidateFile(_options.LicenseFilePath!, validation));
        }

        // 3-7. Ambient sources: every candidate that validates as paid AND non-trial wins (first in
        // order); otherwise a paid trial if one exists; otherwise honest NoLicense.
        (LicenseSourceKind kind, LicenseInfo info)? firstTrial = null;
        // A valid non-trial paid candidate returns at once; later sources and the lease cache are
        // never read after it.
        foreach (var candidate in EvaluateAmbient(validation))
        {
            var info = candidate.info;
            if (info.IsValid && info.IsPaid)
            {
                if (!info.IsTrial) { source = candidate.kind; return info; }
                // Only the first paid trial is kept, so an earlier trial outranks a later one when
                // no full license turns up.
                firstTrial ??= candidate;
            }
        }
        if (firstTrial != null)                         { source = firstTrial.Value.kind; return firstTrial.Value.info; }
        source = LicenseSourceKind.None;
        // Also reached when candidates validated but none was paid, so a valid free-tier license
        // still reports NoLicense here.
        return LicenseInfo.Free(LicenseStatus.NoLicense, "No valid paid license or lease found.");
    }

    private IEnumerable<(LicenseSourceKind kind, LicenseInfo info)> EvaluateAmbient(LicenseValidationOptions validationOptions)
    {
        foreach (var (kind, path) in AmbientPaths())
        {
            if (string.IsNullOrEmpty(path)) continue;
            // An environment value starting with "{" is read as license JSON; any other value is
            // treated as a file path.
            if (kind == LicenseSourceKind.EnvironmentVariable && path.TrimStart().StartsWith("{"))
                yield return (kind, PostProcess(ValidateJson(path, validationOptions)));   // env var may hold JSON directly
            else if (File.Exists(path!))
                yield return (kind, PostProcess(ValidateFile(path!, validationOptions)));
        }
        // The cached lease is always evaluated last, after env, config and default path.
        var leaseText = LeaseCache.TryRead(LeaseCachePath);
        if (!string.IsNullOrEmpty(leaseText))
        {
            LeaseDocument? doc = null;
            // A cache that fails to parse is skipped silently, so a corrupted lease file never
            // blocks the ambient sources.
            try { doc = LeaseDocument.Parse(leaseText!); } catch { /* malformed cache -> ignored below */ }
            if (doc != null)
                yield return (LicenseSourceKind.Lease, PostProcess(ApplyRevocation(LeaseValidator.Validate(doc, _publicKeys, validationOptions))));
        }
    }

    /// <summary>Verify and apply a signed offline lease and cache it for future local validation.</summary>
    /// <param name="leaseJson">Signed lease JSON.</param>
    public LicenseInfo ImportOfflineLease(string leaseJson)
    {
        if (string.IsNullOrWhiteSpace(leaseJson)) throw new ArgumentException("Lease is required.", nameof(leaseJson));
        // Parse errors here propagate to the caller, unlike the ambient path which swallows them.
        var info = LeaseValidator.Validate(LeaseDocument.Parse(leaseJson), _publicKeys, BuildValidationOptions());
        if (!info.IsValid) throw new InvalidOperationException("Offline lease is not valid: " + info.Status);
        // The lease is cached before revocation is applied, so a revoked lease is still written
        // and then reported Revoked on every later validation.
        LeaseCache.Write(LeaseCachePath, leaseJson);
        return PostProcess(ApplyRevocation(info));
    }

    /// <summary>The path the local license state (trial start, last-seen time, coverage) is kept at.</summary>
    public string LocalStatePath => _options.LocalStatePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvoria", _options.Product, "state.json");

    private DateTime Now() => _options.UtcNow?.Invoke() ?? DateTime.UtcNow;

    /// <summary>
    /// A null previous value yields b; otherwise the later of the two, so LastSeenUtc never moves
    /// backward.
    /// </summary>
    private static DateTime Max(DateTime? a, DateTime b) => a is DateTime x && x > b ? x : b;

    private LicenseInfo PostProcess(LicenseInfo info)
    {
        if (!info.IsValid) return info;
        // Only enforce for licenses that will expire; perpetual licenses skip all of this.
        if (!info.IsTrial && info.ExpiryUtc == null) return info;

        var now = Now();
        // Look up by LicenseId if it has one, otherwise anon:Product:Licensee.
        var id = !string.IsNullOrEmpty(info.LicenseId) ? info.LicenseId! : "anon:" + info.Product + ":" + info.Licensee;
        var state = LocalLicenseState.Read(LocalStatePath);
        var entry = state.GetOrAdd(id);

        // Clock-tamper guard: observed time going backward past tolerance invalidates a time-limited license.
        if (entry.LastSeenUtc is DateTime last && now < last.AddHours(-Math.Abs(_options.ClockTamperToleranceHours)))
            return LicenseInfo.Free(LicenseStatus.ClockTampered,
                "The system clock appears to have moved backward; this time-limited license can't be validated. Set the correct time and try again.");

        var result = info;

        // Start the trial clock on the first sight of a trial; once it's expired, the license is too.
        if (info.IsTrial && info.TrialDays is int days && info.ExpiryUtc == null)
        {
            // The trial starts at first sight and is never reset: later runs reuse the stored
            // start.
            entry.FirstSeenUtc ??= now;
            // Example: first seen Jan 1 12:00 with 14 days gives an expiry of Jan 15 12:00.
            var computedExpiry = entry.FirstSeenUtc.Value.AddDays(days);
            if (now > computedExpiry)
            {
                // The last-seen time is recorded even on expiry, so winding the clock back
                // afterwards still trips the tamper guard.
                entry.LastSeenUtc = Max(entry.LastSeenUtc, now);
                state.Write(LocalStatePath);
                return LicenseInfo.Free(LicenseStatus.Expired, $"Your {days}-day trial has ended (expired {computedExpiry:yyyy-MM-dd}).");
            }
            // A trial with an expiry already set keeps it; only day-count trials get a computed
            // expiry.
            result = info.WithExpiry(computedExpiry);
        }

        entry.LastSeenUtc = Max(entry.LastSeenUtc, now);
        // State is written on every successful time-limited validation, so each call does file
        // I/O.
        state.Write(LocalStatePath);
        return result;
    }

    private IEnumerable<(LicenseSourceKind, string?)> AmbientPaths()
    {
        var envValue = string.IsNullOrEmpty(_options.EnvVarName) ? null : Environment.GetEnvironmentVariable(_options.EnvVarName!);
        yield return (LicenseSourceKind.EnvironmentVariable, envValue);
        yield return (LicenseSourceKind.Config, _options.ConfigLicensePath);
        yield return (LicenseSourceKind.DefaultPath, DefaultPath);
    }

    private LicenseInfo ValidateFile(string path, LicenseValidationOptions options)
    {
        string json;
        try
        {
            // A path that vanishes between the ambient File.Exists check and here still returns
            // NoLicense rather than throwing.
            if (!File.Exists(path)) return LicenseInfo.Free(LicenseStatus.NoLicense, "License file not found: " + path);
            json = File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            return LicenseInfo.Free(LicenseStatus.NoLicense, "Could not read license file: " + ex.Message);
        }
        return ValidateJson(json, options);
    }

    private LicenseInfo ValidateJson(string json, LicenseValidationOptions options)
    {
        LicenseDocument document;
        try { document = LicenseDocument.Parse(json); }
        catch (Exception) { return LicenseInfo.Free(LicenseStatus.Malformed, "License content is not valid JSON."); }
        return ApplyRevocation(LicenseValidator.Validate(document, _publicKeys, options));
    }

    /// <summary>Convert a valid result into a clean Revoked result when its id is on the verified list.
    /// Only applied to a licence that otherwise validated, so invalid rows can't leak through.</summary>
    private LicenseInfo ApplyRevocation(LicenseInfo info)
    {
        // An id-less license can never match the list, so revocation only reaches licenses
        // carrying a LicenseId.
        if (info.IsValid && !string.IsNullOrEmpty(info.LicenseId) && _revokedIds.Contains(info.LicenseId!))
            return LicenseInfo.Free(LicenseStatus.Revoked, "This license has been revoked.");
        return info;
    }

    /// <summary>Activate this machine with the issuing service using an existing license key.</summary>
    /// <param name="licenseKey">License key issued by the service.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <remarks>
    /// The issuing service decides on the seat limit, revocation, and expiry before counting
    /// the seat; the local use of the returned lease is offline. A lease it issues is cached so that edition
    /// remains valid with the network blocked for the whole session. A valid cached lease also lets a normal
    /// Validate() succeed without calling this again.
    /// </remarks>
    public async Task<LicenseInfo> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_options.ServiceUrl))
            throw new InvalidOperationException("ValvoriaOptions.ServiceUrl is required for online activation.");
        if (string.IsNullOrWhiteSpace(licenseKey)) throw new ArgumentException("License key is required.", nameof(licenseKey));

        var validationOptions = BuildValidationOptions();
        var machineFingerprint = MachineFingerprint.Current(_options.MachineComponents).ToBoundString();
        string? os = null, machine = null, appVer = null;
        try { os = System.Runtime.InteropServices.RuntimeInformation.OSDescription; } catch { }
        try { machine = Environment.MachineName; } catch { }
        try { appVer = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(); } catch { }
        var build = BuildInfo; // { Version, EntitlementDate, Channel, RequireCoverage }
        var body = System.Text.Json.JsonSerializer.Serialize(new
        {
            key = licenseKey,
            machineId = machineFingerprint,
            product = _options.Product,
            os,
            hostname = machine,
            appVersion = appVer,
            coverageV = 1,
            coverageVersion = build.Version, // the ask; the server decides, no local parsing
            coverageOn = build.EntitlementDate?.ToString()
        });

        // A caller-supplied handler is not disposed with the client, so the caller keeps ownership
        // and can reuse it across calls.
        var http = _options.HttpMessageHandler != null ? new HttpClient(_options.HttpMessageHandler, false) : new HttpClient();
        try
        {
            // The trailing slash makes relative paths such as "v1/activate" append to any base
            // path instead of replacing its last segment.
            http.BaseAddress = new Uri(_options.ServiceUrl!.TrimEnd('/') + "/");
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            HttpResponseMessage resp;
            try { resp = await http.PostAsync("v1/activate", content, ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // Only transport failures fall back to the offline result; HTTP error statuses
                // below do not.
                var offline = Validate(); // a cached valid lease is not an error
                return offline.IsValid
                    ? offline
                    : LicenseInfo.Free(LicenseStatus.NoLicense, "Could not reach issuing service: " + ex.Message);
            }

            // The body is read before the status check but only used on success.
            var responseText = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return LicenseInfo.Free(LicenseStatus.NoLicense, $"Issuing service returned HTTP {(int)resp.StatusCode}.");

            ActivateResponseDto? dto;
            try { dto = System.Text.Json.JsonSerializer.Deserialize<ActivateResponseDto>(responseText, JsonWeb); }
            catch { return LicenseInfo.Free(LicenseStatus.Malformed, "Issuing service returned an unreadable response."); }
            if (dto == null) return LicenseInfo.Free(LicenseStatus.Malformed, "Empty response from issuing service.");

            switch (dto.Status)
            {
                case "ok":
                    // An "ok" without a lease only counts if something already validates locally;
                    // the service's word alone grants nothing.
                    if (string.IsNullOrEmpty(dto.Lease))
                    {
                        // Legacy services returned only the identity summary. Keep supporting those
                        // clients/services, but never report it as an entitlement-bearing success:
                        // the edition comes from what validates locally against the embedded key.
                        var local = Validate();
                        return local.IsValid
                            ? local
                            : LicenseInfo.Free(LicenseStatus.NoLicense, "Issuing service did not return a signed lease.");
                    }
                    LeaseDocument lease;
                    try { lease = LeaseDocument.Parse(dto.Lease); }
                    catch { return LicenseInfo.Free(LicenseStatus.Malformed, "Issuing service returned an unreadable lease."); }

                    // Defense in depth: verify the lease locally with the embedded public key.
                    var verified = ApplyRevocation(LeaseValidator.Validate(lease, _publicKeys, validationOptions));
                    if (verified.IsValid)
                    {
                        // Caching happens only after local verification, so a bad server lease
                        // never replaces a good cached one.
                        LeaseCache.Write(LeaseCachePath, dto.Lease);     // only cache server leases that verify locally
                        IngestCoverageBlock(verified, dto.CoverageBlock); // only AFTER the lease verifies
                        return verified;
                    }
                    // Server said ok but local verification failed: treat as an invalid result; do NOT cache.
                    return LicenseInfo.Free(LicenseStatus.SignatureInvalid, "Lease from the issuing service failed verification.");

                case "seat_limit": return LicenseInfo.Free(LicenseStatus.NoLicense, "All seats for this license are in use.");
                case "revoked":    return LicenseInfo.Free(LicenseStatus.Revoked, "This license has been revoked.");
                case "expired":    return LicenseInfo.Free(LicenseStatus.Expired, "This license has expired.");
                case "not_found":  return LicenseInfo.Free(LicenseStatus.NoLicense, "This license key was not recognized.");
                // Any status not listed, including a null status, is reported as a generic
                // failure.
                default:           return LicenseInfo.Free(LicenseStatus.NoLicense, "Activation failed.");
            }
        }
        finally
        {
            if (_options.HttpMessageHandler == null) http.Dispose();
        }
    }

    /// <summary>
    /// Frees this machine's seat on the issuing service. Sends the same bound fingerprint ActivateAsync used.
    /// Returns the server status; on "ok" the cached lease is removed.
    /// </summary>
    public async Task<string> DeactivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.ServiceUrl))
            throw new InvalidOperationException("ValvoriaOptions.ServiceUrl is required for online activation.");
        if (string.IsNullOrWhiteSpace(licenseKey)) throw new ArgumentException("License key is required.", nameof(licenseKey));

        var fingerprint = MachineFingerprint.Current(_options.MachineComponents).ToBoundString();
        var body = System.Text.Json.JsonSerializer.Serialize(new { key = licenseKey, machineId = fingerprint, product = _options.Product });

        var http = _options.HttpMessageHandler != null ? new HttpClient(_options.HttpMessageHandler, false) : new HttpClient();
        try
        {
            http.BaseAddress = new Uri(_options.ServiceUrl!.TrimEnd('/') + "/");
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            var resp = await http.PostAsync("v1/free-seat", content, cancellationToken).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Issuing service returned HTTP {(int)resp.StatusCode}.");
            FreeSeatResponseDto? dto;
            try { dto = System.Text.Json.JsonSerializer.Deserialize<FreeSeatResponseDto>(text, JsonWeb); }
            catch { throw new InvalidOperationException("Issuing service returned an unreadable response."); }
            // A null body or status returns an empty string, and the lease cache is kept.
            var status = dto?.Status ?? "";
            if (status == "ok")
            {
                // A failed delete is ignored: the seat is already freed on the server, and the
                // result still says "ok".
                try { if (File.Exists(LeaseCachePath)) File.Delete(LeaseCachePath); } catch { /* best effort */ }
            }
            return status;
        }
        finally { if (_options.HttpMessageHandler == null) http.Dispose(); }
    }

    /// <summary>
    /// Consume compute credit against this license's pool. <paramref name="idempotencyKey"/> must be unique
    /// per real charge (a UUID or <c>&lt;job-id&gt;#N</c>) — reuse lets the server retry as one charge.
    /// <paramref name="dryRun"/> is a read-only affordability check. Requires <see cref="ValvoriaOptions.ServiceUrl"/>.
    /// </summary>
    public async Task<ConsumeResult> ConsumeAsync(string licenseKey, string action, long quantity = 1,
                                                  string? idempotencyKey = null, bool dryRun = false, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_options.ServiceUrl))
            throw new InvalidOperationException("ValvoriaOptions.ServiceUrl is required for online activation.");
        if (string.IsNullOrWhiteSpace(licenseKey)) throw new ArgumentException("License key is required.", nameof(licenseKey));

        // Quantity and action are sent unchecked; the server is left to judge zero, negative or
        // empty values.
        var body = System.Text.Json.JsonSerializer.Serialize(new
        {
            key = licenseKey, product = _options.Product, action, quantity, idempotencyKey, dryRun
        });
        var http = _options.HttpMessageHandler != null ? new HttpClient(_options.HttpMessageHandler, false) : new HttpClient();
        try
        {
            http.BaseAddress = new Uri(_options.ServiceUrl!.TrimEnd('/') + "/");
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            var resp = await http.PostAsync("v1/consume", content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Issuing service returned HTTP {(int)resp.StatusCode}.");
            ConsumeResponseDto? dto;
            try { dto = System.Text.Json.JsonSerializer.Deserialize<ConsumeResponseDto>(text, JsonWeb); }
            catch { throw new InvalidOperationException("Issuing service returned an unreadable response."); }
            if (dto == null) throw new InvalidOperationException("Empty response from issuing service.");
            return new ConsumeResult(dto.Status ?? "", dto.Balance, dto.TotalCost, dto.UnitCost,
                                     dto.Quantity, dto.Idempotent, dto.Unit, dto.PoolId);
        }
        finally { if (_options.HttpMessageHandler == null) http.Dispose(); }
    }

    /// <summary>The caller's pool balances. <paramref name="pool"/> optionally restricts to one pool.
    /// Requires <see cref="ValvoriaOptions.ServiceUrl"/>.</summary>
    public async Task<IReadOnlyList<PoolBalance>> BalanceAsync(string licenseKey, string? pool = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_options.ServiceUrl))
            throw new InvalidOperationException("ValvoriaOptions.ServiceUrl is required for online activation.");
        if (string.IsNullOrWhiteSpace(licenseKey)) throw new ArgumentException("License key is required.", nameof(licenseKey));

        var body = System.Text.Json.JsonSerializer.Serialize(new { key = licenseKey, product = _options.Product, pool });
        var http = _options.HttpMessageHandler != null ? new HttpClient(_options.HttpMessageHandler, false) : new HttpClient();
        try
        {
            http.BaseAddress = new Uri(_options.ServiceUrl!.TrimEnd('/') + "/");
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            var resp = await http.PostAsync("v1/balance", content, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Issuing service returned HTTP {(int)resp.StatusCode}.");
            BalanceResponseDto? dto;
            try { dto = System.Text.Json.JsonSerializer.Deserialize<BalanceResponseDto>(text, JsonWeb); }
            catch { throw new InvalidOperationException("Issuing service returned an unreadable response."); }
            // A null body or missing pool list gives an empty list rather than an error.
            if (dto?.Pools == null) return Array.Empty<PoolBalance>();
            var list = new List<PoolBalance>(dto.Pools.Count);
            // Missing text fields become empty strings so callers never see null names or units.
            foreach (var p in dto.Pools) list.Add(new PoolBalance(p.Id ?? "", p.Name ?? "", p.Unit ?? "", p.Balance));
            return list;
        }
        finally { if (_options.HttpMessageHandler == null) http.Dispose(); }
    }

    private static DateTime? ParseUtc(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // A value with no zone is taken as UTC, and one with an offset is converted to UTC;
        // unparseable text gives null.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    }

    /// <summary>Camel-cased deserialization for the service's JSON responses.</summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonWeb =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private sealed class ActivateResponseDto
    {
        public string? Status { get; set; }
        public int? Seats { get; set; }
        public int? Used { get; set; }
        public LicenseSummaryDto? License { get; set; }
        public string? Lease { get; set; }
        public string? CoverageBlock { get; set; }
        public CoverageDecisionResponse? Coverage { get; set; }
    }

    private sealed class CoverageDecisionResponse
    {
        public string? Status { get; set; }
        public string? Reason { get; set; }
        public string? NewestCovered { get; set; }
    }

    private sealed class LicenseSummaryDto
    {
        public string? Licensee { get; set; }
        public string? Product { get; set; }
        public string? Tier { get; set; }
        public string? ExpiryUtc { get; set; }
        public bool Trial { get; set; }
        public bool Revoked { get; set; }
    }

    private sealed class FreeSeatResponseDto
    {
        public string? Status { get; set; }
    }

    private sealed class ConsumeResponseDto
    {
        public string? Status { get; set; }
        public long Balance { get; set; }
        public long TotalCost { get; set; }
        public long UnitCost { get; set; }
        public long Quantity { get; set; }
        public bool Idempotent { get; set; }
        public string? Unit { get; set; }
        public string? PoolId { get; set; }
    }

    private sealed class BalanceResponseDto
    {
        public string? Status { get; set; }
        public List<PoolBalanceDto>? Pools { get; set; }
    }

    private sealed class PoolBalanceDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Unit { get; set; }
        public long Balance { get; set; }
    }
}
