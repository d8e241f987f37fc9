namespace Valvoria.IssuingService;

/// <summary>
/// White-labeling identity for a service instance, resolved at startup from (in priority
/// order) an environment variable, then a value in the config file, then a Valvoria default.
/// </summary>
public sealed record BrandConfig(
    string Name,              // product display name, e.g. "Valvoria", "AcmeLicense"
    string Company,           // legal/owner name shown in footers and emails
    string LogoUrl,           // absolute or root-relative URL of a logo served by this instance (optional)
    string Color,             // accent color, e.g. "#2f63f6"
    string SupportUrl,        // support page link (optional)
    string SupportEmail = "", // (optional)
    string SalesEmail = "")   // (optional)
{
    /// <summary>Stock Valvoria neutral defaults.</summary>
    public static readonly BrandConfig Neutral = new(
        Name: "Valvoria",
        Company: "",
        LogoUrl: "",
        Color: "#2f63f6",
        SupportUrl: "",
        SupportEmail: "",
        SalesEmail: "");

    /// <summary>
    /// Each field resolves on its own, so one value can come from the environment while the rest
    /// come from the file or the defaults.
    /// </summary>
    public static BrandConfig FromConfiguration(Microsoft.Extensions.Configuration.IConfiguration cfg)
    {
        // A value that is empty or whitespace-only counts as unset, so a blank environment
        // variable falls through to the config value rather than hiding it.
        static string Get(string envKey, string? configVal, string fallback)
        {
            var env = Environment.GetEnvironmentVariable(envKey);
            if (!string.IsNullOrWhiteSpace(env)) return env;
            // The null-forgiving operator is sound here because the whitespace check already
            // rejected null.
            if (!string.IsNullOrWhiteSpace(configVal)) return configVal!;
            return fallback;
        }

        return new BrandConfig(
            Name: Get("VALVORIA_BRAND_NAME", cfg["Valvoria:Brand:Name"], Neutral.Name),
            Company: Get("VALVORIA_BRAND_COMPANY", cfg["Valvoria:Brand:Company"], Neutral.Company),
            LogoUrl: Get("VALVORIA_BRAND_LOGO_URL", cfg["Valvoria:Brand:LogoUrl"], Neutral.LogoUrl),
            Color: Get("VALVORIA_BRAND_COLOR", cfg["Valvoria:Brand:Color"], Neutral.Color),
            SupportUrl: Get("VALVORIA_BRAND_SUPPORT_URL", cfg["Valvoria:Brand:SupportUrl"], Neutral.SupportUrl),
            SupportEmail: Get("VALVORIA_BRAND_SUPPORT_EMAIL", cfg["Valvoria:Brand:SupportEmail"], Neutral.SupportEmail),
            SalesEmail: Get("VALVORIA_BRAND_SALES_EMAIL", cfg["Valvoria:Brand:SalesEmail"], Neutral.SalesEmail));
    }
}
