using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Valvoria.Licensing;

namespace Valvoria.Signing;

/// <summary>
/// Issues signed activation leases (<see cref="LeaseDocument"/>). This is the server side of
/// online activation, the counterpart to the re-verifying <see cref="LeaseValidator"/> on the
/// client. The signed bytes are exactly <see cref="LeaseCanonicalPayload.Build"/>, in its fixed
/// order. This class is pure signing and holds no key material of its own.
/// </summary>
public static class LeaseSigner
{
    /// <summary>
    /// Build and sign a lease. <see cref="LeaseDocument.LeaseExpiresUtc"/> is
    /// <paramref name="nowUtc"/> plus <paramref name="leaseTtlDays"/>; the caller resolves
    /// <paramref name="nowUtc"/> (and may supply <paramref name="licenseExpiryUtc"/>).
    /// </summary>
    public static LeaseDocument Issue(string key, string machineId, string product,
        string licensee, string tier, string licenseExpiryUtc, int leaseTtlDays,
        string privateKeyPkcs8Base64, DateTime nowUtc,
        Dictionary<string, string>? entitlements = null, bool trial = false)
    {
        // A zero or negative TTL would issue a lease that is already expired, so it is rejected
        // before any signing work.
        if (leaseTtlDays <= 0)
            throw new ArgumentOutOfRangeException(nameof(leaseTtlDays));

        var lease = new LeaseDocument
        {
            Key = key,
            MachineId = machineId,
            Product = product,
            Licensee = licensee,
            Tier = string.IsNullOrEmpty(tier) ? "pro" : tier,
            LicenseExpiryUtc = licenseExpiryUtc,
            Entitlements = entitlements is { Count: > 0 } ? entitlements : null,
            LeaseExpiresUtc = nowUtc.AddDays(leaseTtlDays).ToUniversalTime().ToString("O"),
            Trial = trial,
        };

        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        // The signature covers exactly the fields set above; changing any of them after this line
        // makes the lease fail verification.
        var sig = rsa.SignData(
            LeaseCanonicalPayload.Build(lease),
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        lease.Signature = Convert.ToBase64String(sig);
        return lease;
    }
}
