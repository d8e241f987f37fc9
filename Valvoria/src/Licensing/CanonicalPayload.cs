using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Valvoria.Licensing;

/// <summary>
/// Canonical bytes a license signs and verifies: the minimal payload
/// <c>&lt;licensee&gt;|&lt;expiryUtc&gt;|&lt;tier&gt;</c>, then <c>|trial</c> for a trial license,
/// then, only when any field is set, a <c>|kr1:</c>-prefixed field block with
/// <c>product</c>/<c>id</c>/<c>machine</c>/<c>td</c> and <c>ent=</c> entitlements joined by ';'.
/// Entitlements serialize sorted by name ascending, "name=value" joined by ','
/// with no whitespace, so the bytes are exactly reproducible in any language.
/// </summary>
public static class CanonicalPayload
{
    /// <summary>Format marker embedded in the canonical bytes.</summary>
    public const string Version = "kr1";

    /// <summary>
    /// Build the canonical payload for a license document: the minimal payload plus a
    /// <c>kr1</c> field block when any field is set (omitted entirely otherwise; see
    /// <see cref="HasValvoriaFields"/>).
    /// </summary>
    public static byte[] Build(LicenseDocument doc)
    {
        // The minimal payload "<licensee>|<expiryUtc>|<tier>" (tier defaults to "pro"), then,
        // only when fields are present, a "|kr1:" + fields block. UTF-8 encoded.
        var sb = new StringBuilder();
        // The licensee is written raw; a '|' inside it would shift the field boundaries.
        sb.Append(doc.Licensee);
        sb.Append('|');
        sb.Append(doc.ExpiryUtc ?? string.Empty);
        sb.Append('|');
        // Empty tier signs as "pro", so an empty tier and "pro" produce the same signature.
        sb.Append(string.IsNullOrEmpty(doc.Tier) ? "pro" : doc.Tier);
        // The trial flag sits before the field block, so its position in the bytes is fixed.
        if (doc.Trial) sb.Append("|trial");

        var fields = BuildValvoriaFields(doc);
        // With no fields the bytes stay "licensee|expiry|tier[|trial]" with no kr1 block.
        if (fields.Length > 0)
        {
            sb.Append('|').Append(Version).Append(':').Append(fields);
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// True when the document carries any signed field (Product / LicenseId /
    /// MachineId / TrialDays / Entitlements). False only for a field-less document, whose canonical
    /// bytes stay in the minimal form.
    /// </summary>
    public static bool HasValvoriaFields(LicenseDocument doc) =>
        !string.IsNullOrEmpty(doc.Product) || !string.IsNullOrEmpty(doc.LicenseId)
        || !string.IsNullOrEmpty(doc.MachineId) || doc.TrialDays != null
        || (doc.Entitlements != null && doc.Entitlements.Count > 0);

    /// <summary>One verification candidate: canonical bytes plus how much the signature proves.</summary>
    public readonly struct Candidate
    {
        public readonly byte[] Bytes;
        public readonly Trust Trust;
        public Candidate(byte[] bytes, Trust trust) { Bytes = bytes; Trust = trust; }
    }

    /// <summary>Exactly what a good signature over the candidate bytes proves.</summary>
    public enum Trust
    {
        /// <summary>The full canonical payload; all fields bind.</summary>
        Full,
        /// <summary>Field-less license (no fields, tier or trial): licensee and expiry only.</summary>
        LegacyMinimal,
    }

    /// <summary>
    /// Canonical payloads to verify, in priority order: the full form first, then the
    /// <c>&lt;licensee&gt;|&lt;expiryUtc&gt;</c> form, emitted only for field-less licenses with no
    /// tier and no trial, so it can never verify at weaker trust on a field-bearing license.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<Candidate> VerificationCandidates(LicenseDocument doc)
    {
        yield return new Candidate(Build(doc), Trust.Full);
        // The legacy candidate is offered only when the document has nothing that the minimal
        // bytes would leave unsigned, so extra data cannot ride on a weaker signature.
        if (!HasValvoriaFields(doc) && string.IsNullOrEmpty(doc.Tier) && !doc.Trial)
        {
            var sb = new StringBuilder();
            sb.Append(doc.Licensee);
            sb.Append('|');
            sb.Append(doc.ExpiryUtc ?? string.Empty);
            yield return new Candidate(Encoding.UTF8.GetBytes(sb.ToString()), Trust.LegacyMinimal);
        }
    }

    // Emits the set fields in a fixed order and joins them with ';'.
    private static string BuildValvoriaFields(LicenseDocument doc)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrEmpty(doc.Product)) parts.Add("product=" + doc.Product);
        if (!string.IsNullOrEmpty(doc.LicenseId)) parts.Add("id=" + doc.LicenseId);
        if (!string.IsNullOrEmpty(doc.MachineId)) parts.Add("machine=" + doc.MachineId);
        // TrialDays of 0 is still emitted, because only null is treated as absent.
        if (doc.TrialDays != null)
        {
            // Invariant culture keeps the digits the same under any current culture.
            parts.Add("td=" + doc.TrialDays.Value.ToString(CultureInfo.InvariantCulture));
        }
        if (doc.Entitlements != null && doc.Entitlements.Count > 0)
        {
            parts.Add("ent=" + SerializeEntitlements(doc.Entitlements));
        }
        return string.Join(";", parts);
    }

    /// <summary>
    /// Entitlements serialized with keys sorted ascending (StringComparer.Ordinal),
    /// each "name=value", joined by ','. A null value serializes as empty.
    /// </summary>
    internal static string SerializeEntitlements(System.Collections.Generic.Dictionary<string, string> entitlements)
    {
        var names = new System.Collections.Generic.List<string>(entitlements.Keys);
        // Ordinal sorting makes the order independent of culture and of the dictionary's insertion
        // order, e.g. {b=1,a=2} serializes as "a=2,b=1".
        names.Sort(StringComparer.Ordinal);
        var sb = new StringBuilder();
        for (var i = 0; i < names.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(names[i]).Append('=').Append(entitlements[names[i]]);
        }
        return sb.ToString();
    }
}
