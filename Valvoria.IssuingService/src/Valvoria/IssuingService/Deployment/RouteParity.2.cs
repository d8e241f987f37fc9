namespace Valvoria.IssuingService.Deployment;
// Self-host parity manifest. A route that only the hosted multi-tenant deployment can serve is declared
// here with a reason; every other route is available in both deployments.
public static class RouteParity
{
    public static readonly IReadOnlyDictionary<string, string> SaasOnly = new Dictionary<string, string>
    {
        ["admin/billing/checkout"] = "Hosted-plan billing checkout for the Valvoria subscription; a self-host has no managed plan.",
        ["webhooks/fulfill/{tenant}"] = "Per-tenant fulfillment routing; a single-tenant self-host uses the unrouted /webhooks/fulfill instead.",
    };
    /// <summary>
    /// Anything under platform/, or platform itself, is hosted-only; otherwise the manifest
    /// decides, and an unlisted pattern is "both" with an empty reason. Matching is exact and
    /// case-sensitive on the normalized pattern.
    /// </summary>
    public static (string CanIUse, string Reason) Classify(string normalizedPattern) =>
        normalizedPattern == "platform" || normalizedPattern.StartsWith("platform/") ? ("saas_only", "Multi-tenant operator surface; absent in a single-tenant self-host.")
            : SaasOnly.TryGetValue(normalizedPattern, out var r) ? ("saas_only", r)
            : ("both", "");
}
