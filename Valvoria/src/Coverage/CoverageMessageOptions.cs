/*
 * Caller-set product wording, labels, action URLs and date formatting read by CoverageMessaging.
 * The URLs start null, and the other values start with generic defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valvoria.Coverage;

public sealed class CoverageMessageOptions
{
    public string Product { get; set; } = "This app";
    public string Vendor { get; set; } = "the vendor";
    public string? RenewUrl { get; set; }
    public string? UpgradeUrl { get; set; }
    public string? DownloadCoveredUrl { get; set; }
    public string? DownloadCurrentUrl { get; set; }
    public string? ImportLicenseFileUrl { get; set; }
    public string UpdatesTerm { get; set; } = "updates";
    /// <summary>
    /// Filled from Product and a major number, so the defaults give "This app 18".
    /// </summary>
    public string LineTemplate { get; set; } = "{product} {major}";
    public string RenewLabel { get; set; } = "Renew";
    public string UpgradeLabel { get; set; } = "Upgrade";
    public string ImportLicenseFileLabel { get; set; } = "Import licence file";
    /// <summary>
    /// Keyed by the CoverageMessaging Key constants; an empty value falls back to the built-in
    /// text.
    /// </summary>
    public IDictionary<string, string> TemplateOverrides { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
    public Func<DateTime, string> FormatDate { get; set; } = d => d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
}
