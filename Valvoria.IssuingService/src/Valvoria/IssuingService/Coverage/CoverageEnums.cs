using System;
using System.Collections.Generic;
using Valvoria.Coverage;

namespace Valvoria.IssuingService.Coverage
{
    /// <summary>
    /// A policy preset — the named coverage intents (<c>specifications/key-update-auth-system.md</c>
    /// §6f.2), resolved at issuance into concrete <see cref="Valvoria.Coverage.Grant"/> rows, never
    /// interpreted at verify time.
    /// </summary>
    public enum CoveragePreset
    {
        /// <summary>Everything, forever — one grant with no constraints (v1.x behavior parity).</summary>
        Lifetime,
        /// <summary>Updates within a period only: one grant with a <c>periodMonths</c> window.</summary>
        UpdatesForPeriod,
        /// <summary><c>major.*.*</c>, forever: one grant with <c>minVersion major.0.0</c>, <c>maxExclVersion (major+1).0.0</c>.</summary>
        OneMajor,
        /// <summary><c>major.*.*</c> forever plus any versions for a period: two grants.</summary>
        OneMajorPlusUpgradeProtection,
        /// <summary>Any versions for a period: one grant with a <c>periodMonths</c> window.</summary>
        Subscription,
        /// <summary>The subscription coverage, plus the keyless emergency-fallback delivery right is advertised.</summary>
        SubscriptionWithFallback,
    }

    /// <summary>
    /// The issuance coverage error codes (spec §6f.2): a structured rejection of a grant or policy the
    /// issuer cannot record, thrown as <see cref="CoverageException"/> and mapped to 400 in the API.
    /// </summary>
    public enum CoverageError
    {
        /// <summary>A channel the issuer does not recognize (not among the signed config's channels).</summary>
        UnknownChannel,
        /// <summary>A bound the issuer cannot honor sanely (e.g. a lifetime response with an empty document selector).</summary>
        ExpiryOutOfRange,
        /// <summary>A malformed grant: bad semver, <c>minVersion &gt;= maxExclVersion</c>, bad dates, or a revocation of an unknown grant.</summary>
        InvalidCoverage,
        /// <summary>A preset whose required parameter is missing (e.g. <c>ONE_MAJOR</c> without a major).</summary>
        MissingPolicyParameter,
    }
}
