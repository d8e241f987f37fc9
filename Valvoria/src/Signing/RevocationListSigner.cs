/*
 * Issues a product's revocation list: it normalizes the revoked ids, stamps the issue time in
 * round-trip UTC form, signs the RevocationListPayload bytes with SHA-256 and RSA PKCS#1 v1.5, and
 * stores the base64 signature on the list.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Valvoria.Licensing;

namespace Valvoria.Signing;

/// <summary>
/// Issues signed revocation lists. Signed bytes are exactly
/// <see cref="RevocationListPayload.Build"/>.
/// </summary>
public static class RevocationListSigner
{
    public static RevocationList Issue(string product, IEnumerable<string> revokedIds,
        string privateKeyPkcs8Base64, DateTime nowUtc)
    {
        var cleaned = new List<string>();
        // A null sequence counts as empty; blank ids are dropped and the rest trimmed, keeping
        // input order and any duplicates.
        foreach (var id in revokedIds ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(id)) cleaned.Add(id.Trim());
        }
        var list = new RevocationList
        {
            Product = product,
            IssuedUtc = nowUtc.ToUniversalTime().ToString("O"),
            RevokedIds = cleaned.ToArray(),
        };
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        var sig = rsa.SignData(RevocationListPayload.Build(list),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        list.Signature = Convert.ToBase64String(sig);
        return list;
    }
}
