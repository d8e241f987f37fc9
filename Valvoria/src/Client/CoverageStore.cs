using Valvoria.Coverage;

namespace Valvoria.Client;

/// <summary>Accepts a signed coverage block into a license's local state entry.</summary>
internal static class CoverageStore
{
    /// <summary>Verify <paramref name="envelopeJson"/> (trusted key, binding, no rollback below the stored
    /// sequence) and, when valid, store it with its sequence in <paramref name="entry"/>.</summary>
    public static CoverageVerifyResult Ingest(LocalLicenseState.Entry entry, string envelopeJson,
        IReadOnlyList<string> trustedSpkiBase64, string? expectLicenseId = null, string? expectProduct = null)
    {
        var result = CoverageBlock.Verify(envelopeJson, trustedSpkiBase64, highestSeenSeq: entry.CoverageSeq,
                                          expectedLicenseId: expectLicenseId, expectedProduct: expectProduct);
        if (result.Ok && result.Content != null)
        {
            entry.CoverageBlock = envelopeJson;
            entry.CoverageSeq = result.Content.Seq;
        }
        return result;
    }
}
