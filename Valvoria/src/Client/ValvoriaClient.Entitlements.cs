using Valvoria.Entitlements;
using Valvoria.Licensing;

namespace Valvoria.Client;

/// <summary>
/// Local, offline entitlement queries over the validated license — so gating a feature isn't gating a
/// <i>tier</i>. Works with the network blocked: it reads the same result as <see cref="Validate()"/>.
/// </summary>
public partial class ValvoriaClient
{
    /// <summary>The effective entitlement set for this machine: every feature with its value.</summary>
    public EntitlementSet Entitlements() => Validate().Entitlements;

    /// <summary>Is <paramref name="feature"/> enabled for this edition?</summary>
    public bool IsEnabled(string feature) => Entitlements().IsEnabled(feature);

    /// <summary>The numeric limit for <paramref name="feature"/>, or <paramref name="fallback"/> when not a count.</summary>
    public long GetLimit(string feature, long fallback = 0) => Entitlements().GetLimit(feature, fallback);

    /// <summary>The edition of the currently validated license.</summary>
    public Edition Edition => Validate().Edition;
}
