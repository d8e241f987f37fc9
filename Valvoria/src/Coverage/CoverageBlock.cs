/*
 * Verifies and produces signed coverage blocks: a JSON envelope holding a base64url payload and a
 * signature over those exact payload bytes. Verify decodes the envelope and parses the payload. It
 * then checks, in order, the version, that a trusted key's derived kid matches the payload kid,
 * the signature, the licence and product binding, and the sequence rollback. The first failure is
 * returned as a CoverageVerifyStatus. On the issuing side, BuildPayload writes the bytes to be
 * signed and BuildEnvelope wraps them with the signature in the form Verify reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Valvoria.Crypto;

namespace Valvoria.Coverage;

/// <summary>
/// Decoded payload fields as produced by ParseContent, where absent fields fall back to version 1,
/// empty strings, sequence 0 and default(DateTime).
/// </summary>
public sealed class CoverageBlockContent
{
    public int Version { get; }
    public string Kid { get; }
    public long Seq { get; }
    public string LicenseId { get; }
    public string Product { get; }
    public DateTime IssuedUtc { get; }
    public CoverageSet Coverage { get; }
    public CoverageBlockContent(int version, string kid, long seq, string licenseId, string product, DateTime issuedUtc, CoverageSet coverage)
    { Version = version; Kid = kid; Seq = seq; LicenseId = licenseId; Product = product; IssuedUtc = issuedUtc; Coverage = coverage; }
}

/// <summary>
/// Content is null for Malformed, UnsupportedVersion, UnknownKey and BadSignature, but set for
/// WrongBinding and RolledBack, so callers can inspect a correctly signed block that was still
/// rejected.
/// </summary>
public sealed class CoverageVerifyResult
{
    public CoverageVerifyStatus Status { get; }
    public CoverageBlockContent? Content { get; }
    public CoverageVerifyResult(CoverageVerifyStatus status, CoverageBlockContent? content = null) { Status = status; Content = content; }
    public bool Ok => Status == CoverageVerifyStatus.Valid;
}

/// <summary>Verification, encoding and envelope parsing of coverage blocks. Pure computation — no IO.</summary>
public static class CoverageBlock
{
    /// <summary>
    /// Default for Verify's supportedVersion; a payload v above it is UnsupportedVersion, while
    /// equal or lower values pass.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>Verify a block envelope (JSON text): envelope → signature (against the configured SPKI keys) → content checks.</summary>
    public static CoverageVerifyResult Verify(
        string envelopeJson,
        IReadOnlyList<string> trustedSpkiBase64,
        long? highestSeenSeq = null,
        string? expectedLicenseId = null,
        string? expectedProduct = null,
        int supportedVersion = CurrentVersion)
    {
        // Invalid JSON, a missing payload or sig property, a null or non-string value, or bad
        // base64url all end in the catch and are reported as Malformed rather than thrown.
        byte[] payload, sig;
        try
        {
            using var doc = JsonDocument.Parse(envelopeJson);
            var root = doc.RootElement;
            payload = Base64Url.Decode(root.GetProperty("payload").GetString()!);
            sig = Base64Url.Decode(root.GetProperty("sig").GetString()!);
        }
        catch
        {
            return new CoverageVerifyResult(CoverageVerifyStatus.Malformed);
        }

        CoverageBlockContent content;
        // The payload has to be parsed before the signature check because the kid that selects the
        // verifying key is inside it.
        try { content = ParseContent(payload); }
        catch { return new CoverageVerifyResult(CoverageVerifyStatus.Malformed); }

        if (content.Version > supportedVersion)
            return new CoverageVerifyResult(CoverageVerifyStatus.UnsupportedVersion);

        // 1. Key: find a trusted key whose SPKI produces this kid.
        string? signingSpki = null;
        // Each trusted key is hashed into a kid and compared ordinally with the payload kid; the
        // first match wins, and a key that is not valid base64 throws and is skipped.
        foreach (var spki in trustedSpkiBase64)
        {
            try
            {
                if (CoverageKeyId.FromSpkiBase64(spki) == content.Kid)
                {
                    signingSpki = spki;
                    break;
                }
            }
            catch
            {
                continue;
            }
        }
        // Also the outcome when trustedSpkiBase64 is empty.
        if (signingSpki is null) return new CoverageVerifyResult(CoverageVerifyStatus.UnknownKey);

        // 2. Signature over the exact payload bytes.
        bool sigOk;
        // Failing to load the key or run verification counts as Malformed, which is kept apart
        // from BadSignature, where verification runs but does not match.
        try { sigOk = RsaPublicKey.FromSubjectPublicKeyInfoBase64(signingSpki).VerifySha256(payload, sig); }
        catch { return new CoverageVerifyResult(CoverageVerifyStatus.Malformed); }
        if (!sigOk) return new CoverageVerifyResult(CoverageVerifyStatus.BadSignature);

        // 3. Binding: the block is for the key's claimed licence and product.
        if (!string.IsNullOrEmpty(expectedLicenseId) && !string.Equals(content.LicenseId, expectedLicenseId, StringComparison.Ordinal))
            return new CoverageVerifyResult(CoverageVerifyStatus.WrongBinding, content);
        // Like the licence check, a null or empty expectation disables this test, and the
        // comparison is case-sensitive.
        if (!string.IsNullOrEmpty(expectedProduct) && !string.Equals(content.Product, expectedProduct, StringComparison.Ordinal))
            return new CoverageVerifyResult(CoverageVerifyStatus.WrongBinding, content);

        // 4. Rollback: never accept lower coverage than this point in time already established.
        if (highestSeenSeq is { } high && content.Seq < high)
            return new CoverageVerifyResult(CoverageVerifyStatus.RolledBack, content);

        // The rollback test allows an equal sequence: with highestSeenSeq 7, a block with seq 7
        // reaches this line, while seq 6 returns RolledBack.
        return new CoverageVerifyResult(CoverageVerifyStatus.Valid, content);
    }

    /// <summary>
    /// Missing properties take defaults, but a present value of the wrong JSON type makes GetInt32,
    /// GetInt64, GetString or TryGetDateTime throw, which Verify maps to Malformed. An issuedUtc
    /// string that is not a date becomes default(DateTime).
    /// </summary>
    private static CoverageBlockContent ParseContent(byte[] payloadBytes)
    {
        using var doc = JsonDocument.Parse(payloadBytes);
        var root = doc.RootElement;
        var v = root.TryGetProperty("v", out var vv) ? vv.GetInt32() : 1;
        var kid = root.TryGetProperty("kid", out var kv) ? kv.GetString() ?? "" : "";
        var seq = root.TryGetProperty("seq", out var qv) ? qv.GetInt64() : 0;
        var licenseId = root.TryGetProperty("licenseId", out var lv) ? lv.GetString() ?? "" : "";
        var product = root.TryGetProperty("product", out var pv) ? pv.GetString() ?? "" : "";
        var issued = root.TryGetProperty("issuedUtc", out var iv) && iv.TryGetDateTime(out var idt) ? idt.ToUniversalTime() : default(DateTime);

        // Mode is Enforced unless mode is "unenforced" in any casing. notConfigured true also
        // forces Unenforced and is still passed to CoverageSet as its own flag.
        var mode = CoverageMode.Enforced;
        if (root.TryGetProperty("mode", out var mv) && string.Equals(mv.GetString(), "unenforced", StringComparison.OrdinalIgnoreCase))
            mode = CoverageMode.Unenforced;
        var notConfigured = root.TryGetProperty("notConfigured", out var nc) && nc.ValueKind == JsonValueKind.True;
        if (notConfigured) mode = CoverageMode.Unenforced;

        // A missing or non-array grants value yields an empty list, not an error.
        var grants = new List<Grant>();
        if (root.TryGetProperty("grants", out var gs) && gs.ValueKind == JsonValueKind.Array)
            foreach (var g in gs.EnumerateArray())
                grants.Add(ParseGrant(g));

        return new CoverageBlockContent(v, kid, seq, licenseId, product, issued, new CoverageSet(mode, grants, notConfigured));
    }

    /// <summary>
    /// A grant without a kind counts as coverage, and any other kind becomes Grant.Unknown().
    /// Inside a coverage grant, bounds that do not parse are silently left null.
    /// </summary>
    private static Grant ParseGrant(JsonElement g)
    {
        var kind = g.TryGetProperty("kind", out var kv) ? kv.GetString() ?? "coverage" : "coverage";
        if (!string.Equals(kind, "coverage", StringComparison.OrdinalIgnoreCase))
            return Grant.Unknown(); // forward compatibility: grants of a kind this engine doesn't know

        SemVer? min = null, maxExcl = null;
        if (g.TryGetProperty("min", out var minv) && SemVer.TryParse(minv.GetString(), out var minp)) min = minp;
        if (g.TryGetProperty("maxExcl", out var maxv) && SemVer.TryParse(maxv.GetString(), out var maxp)) maxExcl = maxp;
        // Versions stays null only when neither bound parsed; with only min 2.0.0 it becomes
        // VersionRange(2.0.0, null).
        VersionRange? versions = min.HasValue || maxExcl.HasValue ? new VersionRange(min, maxExcl) : null;

        var dates = new List<DateInterval>();
        if (g.TryGetProperty("dates", out var dsv) && dsv.ValueKind == JsonValueKind.Array)
            foreach (var di in dsv.EnumerateArray())
            {
                CalendarDate? from = null, to = null;
                if (di.TryGetProperty("from", out var fv) && CalendarDate.TryParse(fv.GetString(), out var fd)) from = fd;
                if (di.TryGetProperty("to", out var tv) && CalendarDate.TryParse(tv.GetString(), out var td)) to = td;
                // An interval is added even when neither end parsed, giving both ends null.
                dates.Add(new DateInterval(from, to));
            }

        var channel = g.TryGetProperty("channel", out var chv) ? chv.GetString() : null;
        var reason = GrantReason.Purchase;
        if (g.TryGetProperty("reason", out var rv)) Enum.TryParse<GrantReason>(rv.GetString(), ignoreCase: true, out reason);
        var sourceRef = g.TryGetProperty("ref", out var rfv) ? rfv.GetString() : null;
        return new Grant(versions, dates, channel, reason, sourceRef, recognised: true);
    }

    // ---------------- encoding ----------------

    /// <summary>Encode the block content (the exact bytes that are signed).</summary>
    public static byte[] BuildPayload(
        int version, string kid, long seq, CoverageMode mode, bool notConfigured,
        string licenseId, string product, DateTime issuedUtc, IReadOnlyList<Grant> grants)
    {
        // Properties are written in a fixed order because these bytes are exactly what is signed,
        // and Verify checks the signature over the payload bytes exactly as received.
        using var ms = new MemoryStream();
        // The writer is disposed in its own using block so its buffered output reaches the stream
        // before ms.ToArray reads it.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteNumber("v", version);
            w.WriteString("kid", kid);
            w.WriteNumber("seq", seq);
            w.WriteString("mode", mode == CoverageMode.Unenforced ? "unenforced" : "enforced");
            if (notConfigured) w.WriteBoolean("notConfigured", true);
            w.WriteString("licenseId", licenseId);
            w.WriteString("product", product);
            // Normalised to UTC and written to whole seconds, so any sub-second part is lost on
            // the round trip.
            w.WriteString("issuedUtc", issuedUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            w.WriteStartArray("grants");
            foreach (var gr in grants)
            {
                w.WriteStartObject();
                w.WriteString("kind", "coverage");
                if (gr.Versions?.MinInclusive is { } mi) w.WriteString("min", mi.ToString());
                if (gr.Versions?.MaxExclusive is { } mx) w.WriteString("maxExcl", mx.ToString());
                // An empty date list is omitted, and ParseGrant reads a missing dates property
                // back as an empty list. The reason is written in lower case and parsed back
                // case-insensitively.
                if (gr.Dates.Count > 0)
                {
                    w.WriteStartArray("dates");
                    foreach (var di in gr.Dates)
                    {
                        w.WriteStartObject();
                        if (di.FromInclusive is { } f) w.WriteString("from", f.ToString());
                        if (di.ToInclusive is { } t) w.WriteString("to", t.ToString());
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }
                if (!string.IsNullOrEmpty(gr.Channel)) w.WriteString("channel", gr.Channel);
                w.WriteString("reason", gr.Reason.ToString().ToLowerInvariant());
                if (!string.IsNullOrEmpty(gr.SourceRef)) w.WriteString("ref", gr.SourceRef);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>Assemble an envelope from the payload bytes and a signature.</summary>
    public static string BuildEnvelope(byte[] payload, byte[] signature)
    {
        // Uses the same flush-before-read pattern as BuildPayload and writes the payload and sig
        // properties that Verify looks up.
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("payload", Base64Url.Encode(payload));
            w.WriteString("sig", Base64Url.Encode(signature));
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
