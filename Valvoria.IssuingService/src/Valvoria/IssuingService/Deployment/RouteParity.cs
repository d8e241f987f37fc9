namespace Valvoria.IssuingService.Deployment;

/// <summary>
/// Routes present on the hosted/SaaS deployment but deliberately absent from a single-tenant
/// self-host — the reviewed allowlist. Entries are normalized route patterns.
/// </summary>
public static class RouteParity
{
    /// <summary>
    /// Classifies a normalized route pattern. Bare "platform" and anything under "platform/"
    /// is SaaS-only; otherwise only exact entries of <see cref="SaasOnly"/> are.
    /// </summary>
    /// <returns>(disposition, reason) — disposition is "saas_only" or "both".</returns>
    public static (string Disposition, string Reason) Classify(string normalizedPattern)
    {
        // Matching is exact and case-sensitive. "platform" and "platform/x" are SaaS-only, but
        // "platforms" or "Platform/x" fall through to the table.
        if (normalizedPattern == "platform" || normalizedPattern.StartsWith("platform/"))
        {
            return ("saas_only", "Multi-tenant operator surface; absent in a single-tenant self-host.");
        }

        // Keys must use the same normalized form as the caller, placeholder names included.
        // "webhooks/fulfill/{id}" would not match the "{tenant}" entry.
        if (SaasOnly.TryGetValue(normalizedPattern, out var reason))
        {
            return ("saas_only", reason);
        }

        // An empty reason marks a route that exists on both deployments.
        return ("both", "");
    }

    /// <summary>
    /// Normalized route paths present on the hosted service but deliberately ABSENT from a
    /// single-tenant self-host, each with the reason it is SaaS-only.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SaasOnly =
        new Dictionary<string, string>
        {
            ["admin/billing/checkout"] =
                "Hosted-plan billing checkout for the Valvoria subscription; a self-host has no managed plan.",
            ["webhooks/fulfill/{tenant}"] =
                "Per-tenant fulfillment routing; a single-tenant self-host uses the unrouted /webhooks/fulfill instead.",
            ["v1/self-trial"] =
                "Issues valvoria-self-hosted evaluation self-licenses; only Bradeto's issuing SaaS holds that product's signing key and configures a trial tier. Off by default elsewhere.",
        };
}
