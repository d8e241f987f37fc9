using System;
using System.Collections.Generic;
using System.Globalization;
using Valvoria.Crypto;
using Valvoria.Licensing;
using Valvoria.NodeLock;
using Valvoria.Resources;

namespace Valvoria.Licensing;

/// <summary>
/// Client-side validation of a signed activation <see cref="LeaseDocument"/>: signature, then
/// product, then machine id, then lease expiry, then the license's own expiry. Failed states
/// return a non-valid result via <see cref="LicenseInfo.Free"/>; an
/// <see cref="ArgumentNullException"/> / <see cref="ArgumentException"/> for a missing/empty key
/// is a programming error and propagates. The lease's entitlements, trial flag and product are
/// carried on the result.
/// </summary>
public static class LeaseValidator
{
    /// <summary>Verify against one issuer public key.</summary>
    public static LicenseInfo Validate(LeaseDocument? lease, RsaPublicKey publicKey,
        LicenseValidationOptions? options = null)
    {
        if (publicKey == null)
            throw new ArgumentNullException(nameof(publicKey));
        // A null key is rejected before the list form is built, so the list overload never
        // receives a null element from here.
        return Validate(lease, new[] { publicKey }, options);
    }

    /// <summary>Verify against a list of issuer public keys (for key rotation).</summary>
    public static LicenseInfo Validate(LeaseDocument? lease,
        IReadOnlyList<RsaPublicKey> publicKeys,
        LicenseValidationOptions? options = null)
    {
        // A missing lease is an expected state, not an error, so no exception is thrown.
        if (lease == null)
            return LicenseInfo.Free(LicenseStatus.NoLicense, Messages.Get("Lease_NoLease"));

        if (publicKeys == null || publicKeys.Count == 0)
            throw new ArgumentException("At least one public key is required.", nameof(publicKeys));

        options ??= new LicenseValidationOptions();
        // An injected clock lets tests pin "now"; otherwise the system UTC time is used.
        var now = options.UtcNow?.Invoke() ?? DateTime.UtcNow;

        byte[] sigBytes;
        try
        {
            // A null signature becomes an empty byte array, which then fails verification below as
            // a key mismatch.
            sigBytes = Convert.FromBase64String(lease.Signature ?? string.Empty);
        }
        catch (FormatException)
        {
            return LicenseInfo.Free(LicenseStatus.Malformed, Messages.Get("Lease_SigNotBase64"));
        }

        // Any one key verifying is enough, which allows old and new issuer keys to be accepted
        // during rotation.
        var verified = false;
        try
        {
            var payload = LeaseCanonicalPayload.Build(lease);
            foreach (var pk in publicKeys)
            {
                if (pk.VerifySha256(payload, sigBytes)) { verified = true; break; }
            }
        }
        catch (Exception)
        {
            // An exception from building the payload or verifying counts as signature-invalid, not
            // as a crash.
            return LicenseInfo.Free(LicenseStatus.SignatureInvalid, Messages.Get("Lease_SigUnverifiable"));
        }

        // Nothing below runs unless the signature is good, so every field read afterwards is
        // signed data.
        if (!verified)
            return LicenseInfo.Free(LicenseStatus.SignatureInvalid, Messages.Get("Lease_SigKeyMismatch"));

        // Invariant 1: the lease is bound to a product.
        if (!string.IsNullOrEmpty(options.ExpectedProduct) &&
            !string.Equals(lease.Product, options.ExpectedProduct, StringComparison.OrdinalIgnoreCase))
            return LicenseInfo.Free(LicenseStatus.NoLicense,
                Messages.Format("Lease_WrongProduct", lease.Product ?? "", options.ExpectedProduct ?? ""));

        // Invariant 2: the live machine still satisfies the lease's machine binding.
        if (!string.IsNullOrEmpty(lease.MachineId))
        {
            bool machineOk;
            try
            {
                // MachineId is compared as a fingerprint bound string, tolerating up to
                // NodeLockTolerance drifted components.
                machineOk = MachineFingerprint.Current(options.MachineComponents)
                                              .Matches(lease.MachineId, options.NodeLockTolerance);
            }
            catch (Exception)
            {
                // A failure to collect or hash components fails closed as a mismatch.
                machineOk = false;
            }
            if (!machineOk)
                return LicenseInfo.Free(LicenseStatus.MachineMismatch, Messages.Get("Lease_MachineMismatch"));
        }

        // Invariant 3: the lease itself must be fresh (not yet past LeaseExpiresUtc).
        if (!TryParseUtc(lease.LeaseExpiresUtc, out var leaseExpires))
            return LicenseInfo.Free(LicenseStatus.Malformed, Messages.Get("Lease_ExpiryMalformed"));

        // Expiry is compared strictly, so a lease is still valid at the exact instant it expires.
        if (now > leaseExpires)
            return LicenseInfo.Free(LicenseStatus.Expired, Messages.Get("Lease_GraceElapsed"));

        // Invariant 4: the underlying license's own expiry, when present.
        DateTime? licenseExpires = null;
        // A missing license expiry means the license does not expire; only the lease's own expiry
        // applies.
        if (!string.IsNullOrEmpty(lease.LicenseExpiryUtc))
        {
            if (!TryParseUtc(lease.LicenseExpiryUtc, out var le))
                return LicenseInfo.Free(LicenseStatus.Malformed, Messages.Get("Lease_LicenseExpiryMalformed"));
            licenseExpires = le;
            if (now > le)
                return LicenseInfo.Free(LicenseStatus.Expired,
                    Messages.Format("Lease_Expired", le.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        }

        var tier = LicenseTier.ToEdition(lease.Tier);
        var entitlements = new Entitlements.EntitlementSet(lease.Entitlements);

        return LicenseInfo.Valid(
            edition: tier,
            licensee: lease.Licensee,
            expiresUtc: licenseExpires,
            trial: lease.Trial,
            daysRemaining: null,
            product: lease.Product,
            licenseKey: lease.Key,
            entitlements: entitlements);
    }

    /// <summary>Parse an ISO-8601 UTC timestamp like <c>"2027-12-31T23:59:59Z"</c>.</summary>
    private static bool TryParseUtc(string? s, out DateTime value)
    {
        return DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
    }
}
