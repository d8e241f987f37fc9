using System;
using System.Collections.Generic;

namespace Valvoria.Coverage;

/// <summary>Everything a license's coverage says: the mode and the grants.</summary>
public sealed class CoverageSet
{
    public CoverageMode Mode { get; }
    public IReadOnlyList<Grant> Grants { get; }
    /// <summary>The product has no coverage feature; every version counts as covered.</summary>
    public bool IsNotConfigured { get; }

    public CoverageSet(CoverageMode mode, IReadOnlyList<Grant>? grants, bool notConfigured)
    {
        Mode = notConfigured ? CoverageMode.Unenforced : mode;
        Grants = grants ?? Array.Empty<Grant>();
        IsNotConfigured = notConfigured;
    }

    public static CoverageSet NotConfigured() => new(CoverageMode.Unenforced, null, true);
}
