/*
 * Holds white-label brand settings and the activation request and answer DTOs.
 * BrandConfig.FromConfiguration resolves each brand field independently through Get, which prefers
 * the environment variable, then the configuration value, then a built-in default.
 * ActivateRequest's optional coverage fields are the inputs CoverageDecisionAsync checks, and
 * ActivateResponse carries its block and decision back to the client.
 */
using Valvoria.IssuingService.Data;

public partial class Program { }

namespace Valvoria.IssuingService
{
    /// <summary>
    /// Beyaz etiket marka yapılandırması.
    ///
    /// Env: VALVORIA_BRAND_NAME / _COMPANY / _LOGO_URL / _COLOR /
    /// _SUPPORT_URL / _SUPPORT_EMAIL / _SALES_EMAIL.
    /// appsettings.json: { "Valvoria": { "Brand": { "Name": "...", ... } } }.
    /// Sıra: env, config, varsayılan.
    /// </summary>
    public sealed record BrandConfig(
        string Name,
        string Company,
        string LogoUrl,
        string Color,
        string SupportUrl,
        string SupportEmail = "",
        string SalesEmail = "")
    {
        /// <summary>
        /// Each field resolves on its own: with VALVORIA_BRAND_COLOR unset and Valvoria:Brand:Color
        /// set to "#112233", Color is "#112233"; with both unset it is "#2f63f6". Name falls back
        /// to "Valvoria", and every other field falls back to an empty string.
        /// </summary>
        public static BrandConfig FromConfiguration(Microsoft.Extensions.Configuration.IConfiguration cfg)
        {
            return new BrandConfig(
                Name: Get("VALVORIA_BRAND_NAME", cfg["Valvoria:Brand:Name"], "Valvoria"),
                Company: Get("VALVORIA_BRAND_COMPANY", cfg["Valvoria:Brand:Company"], ""),
                LogoUrl: Get("VALVORIA_BRAND_LOGO_URL", cfg["Valvoria:Brand:LogoUrl"], ""),
                Color: Get("VALVORIA_BRAND_COLOR", cfg["Valvoria:Brand:Color"], "#2f63f6"),
                SupportUrl: Get("VALVORIA_BRAND_SUPPORT_URL", cfg["Valvoria:Brand:SupportUrl"], ""),
                SupportEmail: Get("VALVORIA_BRAND_SUPPORT_EMAIL", cfg["Valvoria:Brand:SupportEmail"], ""),
                SalesEmail: Get("VALVORIA_BRAND_SALES_EMAIL", cfg["Valvoria:Brand:SalesEmail"], ""));
        }

        private static string Get(string envKey, string? configVal, string fallback)
        {
            // A whitespace-only environment value counts as unset and falls through to
            // configuration; the value that wins is returned untrimmed.
            var env = System.Environment.GetEnvironmentVariable(envKey);
            if (!string.IsNullOrWhiteSpace(env)) return env!;
            if (!string.IsNullOrWhiteSpace(configVal)) return configVal!;
            return fallback;
        }

        /// <summary>Valvoria + nötr renk; logo, destek URL'si ve e-posta yok.</summary>
        public static readonly BrandConfig Neutral = new("Valvoria", "", "", "#2f63f6", "", "", "");
    }

    /// <summary>
    /// Aktivasyon isteği DTO'su. E-posta/parola içermez.
    /// </summary>
    public sealed record ActivateRequest(
        string Key, string MachineId, string Product,
        string? Os = null, string? Hostname = null, string? AppVersion = null,
        int? CoverageV = null, string? CoverageVersion = null, string? CoverageOn = null);

    /// <summary>
    /// Aktivasyon yanıtı DTO'su.
    /// </summary>
    public sealed record ActivateResponse(
        string Status,
        int? Seats = null,
        int? Used = null,
        LicenseSummary? License = null,
        string? Lease = null,
        string? CoverageBlock = null,
        CoverageDecisionDto? Coverage = null);
}
