/*
 * Decides whether a signed license document grants a valid result at the current time. The checks
 * run in a fixed order: signature, then product, then machine binding, then expiry. The first
 * failure returns a free-tier result with its status and a message from Messages. Only a document
 * that passes every check becomes a valid result carrying edition, expiry, days left and
 * entitlements. The single-key overload wraps its key in a one-element list and defers to the list
 * overload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Valvoria.Crypto;
using Valvoria.Entitlements;
using Valvoria.NodeLock;
using Valvoria.Resources;

namespace Valvoria.Licensing;

/// <summary>
/// Offline validation of a signed <see cref="LicenseDocument"/>, in the order of
/// <see cref="LeaseValidator"/>: signature over <see cref="CanonicalPayload"/>, then product, then
/// machine binding, then expiry. Failed states return a non-valid result via
/// <see cref="LicenseInfo.Free"/>; a missing key list is a programming error and throws.
/// </summary>
public static class LicenseValidator
{
    /// <summary>Verify against one issuer public key.</summary>
    public static LicenseInfo Validate(LicenseDocument? doc, RsaPublicKey publicKey,
        LicenseValidationOptions? options = null)
    {
        if (publicKey == null) throw new ArgumentNullException(nameof(publicKey));
        return Validate(doc, new[] { publicKey }, options);
    }

    /// <summary>Verify against a list of issuer public keys (for key rotation).</summary>
    public static LicenseInfo Validate(LicenseDocument? doc, IReadOnlyList<RsaPublicKey> publicKeys,
        LicenseValidationOptions? options = null)
    {
        // A null document is answered before the key list is checked, so it gives NoLicense even
        // when no keys are passed.
        if (doc == null)
            return LicenseInfo.Free(LicenseStatus.NoLicense, Messages.Get("License_NoLicense"));
        if (publicKeys == null || publicKeys.Count == 0)
            throw new ArgumentException("At least one public key is required.", nameof(publicKeys));

        options ??= new LicenseValidationOptions();
        // The clock is read once, so the expiry check and the days-remaining count use the same
        // instant.
        var now = options.UtcNow?.Invoke() ?? DateTime.UtcNow;

        byte[] sig;
        // A null signature becomes an empty array here. It then fails every key, because
        // VerifySha256 refuses an empty signature, and ends as SigKeyMismatch rather than
        // Malformed.
        try { sig = Convert.FromBase64String(doc.Signature ?? string.Empty); }
        catch (FormatException) { return LicenseInfo.Free(LicenseStatus.Malformed, Messages.Get("License_SigNotBase64")); }

        var verified = false;
        try
        {
            // Each candidate payload is tried against each key, and the first match ends both
            // loops. A document verifies if any pairing succeeds.
            foreach (var candidate in CanonicalPayload.VerificationCandidates(doc))
            {
                foreach (var pk in publicKeys)
                    if (pk.VerifySha256(candidate.Bytes, sig)) { verified = true; break; }
                if (verified) break;
            }
        }
        catch (Exception)
        {
            // An exception while building candidates or verifying is reported as an unverifiable
            // signature, not thrown to the caller.
            return LicenseInfo.Free(LicenseStatus.SignatureInvalid, Messages.Get("License_SigUnverifiable"));
        }
        if (!verified)
            return LicenseInfo.Free(LicenseStatus.SignatureInvalid, Messages.Get("License_SigKeyMismatch"));

        // Product: an unscoped license (no product) is accepted by any product.
        if (!string.IsNullOrEmpty(options.ExpectedProduct) && !string.IsNullOrEmpty(doc.Product) &&
            !string.Equals(doc.Product, options.ExpectedProduct, StringComparison.OrdinalIgnoreCase))
            return LicenseInfo.Free(LicenseStatus.NoLicense,
                Messages.Format("License_WrongProduct", doc.Product ?? "", options.ExpectedProduct ?? ""));

        if (!string.IsNullOrEmpty(doc.MachineId))
        {
            bool machineOk;
            try
            {
                // A failure to read the machine's components counts as a mismatch instead of
                // escaping the validator.
                machineOk = MachineFingerprint.Current(options.MachineComponents)
                                              .Matches(doc.MachineId, options.NodeLockTolerance);
            }
            catch (Exception) { machineOk = false; }
            if (!machineOk)
                return LicenseInfo.Free(LicenseStatus.MachineMismatch, Messages.Get("License_MachineMismatch"));
        }

        DateTime? expires = null;
        int? daysRemaining = null;
        if (!string.IsNullOrEmpty(doc.ExpiryUtc))
        {
            // A time without an offset is taken as UTC, and any offset is converted to UTC, so now
            // and exp compare on one clock.
            if (!DateTime.TryParse(doc.ExpiryUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var exp))
                return LicenseInfo.Free(LicenseStatus.Malformed, Messages.Get("License_ExpiryMalformed"));
            // The comparison is strictly later, so a license is still valid at the exact instant
            // of its expiry.
            if (now > exp)
                return LicenseInfo.Free(LicenseStatus.Expired,
                    Messages.Format("License_Expired", exp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            expires = exp;
            // Partial days round up: 1.2 days left gives 2, and any time short of a full day gives
            // 1.
            daysRemaining = (int)Math.Ceiling((exp - now).TotalDays);
        }

        // Edition comes from the signed tier through LicenseTier, so an empty or unknown tier
        // yields Licensed.
        return LicenseInfo.Valid(
            edition: LicenseTier.ToEdition(doc.Tier),
            licensee: doc.Licensee,
            expiresUtc: expires,
            trial: doc.Trial,
            daysRemaining: daysRemaining,
            product: doc.Product,
            licenseKey: doc.LicenseId,
            entitlements: new EntitlementSet(doc.Entitlements),
            trialDays: doc.TrialDays);
    }
}
