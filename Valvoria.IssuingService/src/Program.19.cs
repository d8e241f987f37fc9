/*
 * Configures and runs the licensing web service from one Main. Settings come from environment
 * variables first and configuration keys second. A signed self-license is evaluated to decide
 * operator mode, white-label branding and whether SSO stays on. After the app is built, a startup
 * scope migrates or creates the database, seeds the default tenant and plan catalog, applies the
 * key-encryption-key rule, and stores the self-license state in a singleton that handlers read
 * later. Middleware then strips a credential header, sets security headers, rate-limits and guards
 * /admin before every route group is mapped. Handlers close over the startup values, so those stay
 * fixed while the process runs.
 */
using System.Text.Json;
using System.Threading.RateLimiting;
using Valvoria;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    /// <summary>
    /// Runs synchronously until app.Run, which blocks until shutdown. An exception thrown during
    /// startup leaves Main and stops the process before any endpoint serves traffic. Examples are
    /// the last failed migration attempt or an absent KEK in Production.
    /// </summary>
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Precedence is the VALVORIA_DB environment variable, then the Valvoria connection string
        // from configuration, then a built-in localhost PostgreSQL string. The ?? chain only skips
        // null values, so a variable that is set but empty still wins over the later sources.
        var valvoriaConnString = Environment.GetEnvironmentVariable("VALVORIA_DB") ?? builder.Configuration.GetConnectionString("Valvoria") ?? "Host=localhost;Port=5432;Database=valvoria;Username=valvoria;Password=valvoria";
        // May end up null when neither source sets it. No default token is invented here; the
        // value is handed as-is to the DashboardAccess checks at the /admin gate, the cron
        // endpoints and the webhook-secret rotation.
        var valvoriaAdminToken = Environment.GetEnvironmentVariable("VALVORIA_ADMIN_TOKEN") ?? builder.Configuration["Valvoria:AdminToken"];
        var valvoriaSigningKey = Environment.GetEnvironmentVariable("VALVORIA_SIGNING_KEY") ?? builder.Configuration["Valvoria:SigningKey"];
        // Accepts only a positive integer. An unset variable, '0', '-3' or 'abc' all fall back to
        // 14, because either TryParse fails or the > 0 test rejects the parsed value.
        var valvoriaLeaseTtlDays = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_LEASE_TTL_DAYS"), out var _ttl) && _ttl > 0 ? _ttl : 14;
        var valvoriaWebhookSecret = Environment.GetEnvironmentVariable("VALVORIA_WEBHOOK_SECRET") ?? builder.Configuration["Valvoria:WebhookSecret"];
        var valvoriaPlatformToken = Environment.GetEnvironmentVariable("VALVORIA_PLATFORM_TOKEN") ?? builder.Configuration["Valvoria:PlatformToken"];
        // ParseKek turns the raw setting into the key-encryption key. A null result is what the
        // startup scope tests later to refuse Production or log a warning, and the same value is
        // wrapped in KekHolder for services.
        var valvoriaKek = TenantSigning.ParseKek(Environment.GetEnvironmentVariable("VALVORIA_KEK") ?? builder.Configuration["Valvoria:Kek"]);
        var valvoriaCronSecret = Environment.GetEnvironmentVariable("VALVORIA_CRON_SECRET") ?? builder.Configuration["Valvoria:CronSecret"]; // optional: separate secret for cron-invoked endpoints
        var valvoriaSelfLicenseJson = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE") ?? builder.Configuration["Valvoria:SelfLicense"]; // the Valvoria server's OWN license blob (who runs the service)
        var valvoriaSelfLicenseFile = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_FILE") ?? builder.Configuration["Valvoria:SelfLicenseFile"]; // or a path to a file holding it (simpler for quoted single-line blobs)
        // The file path is used only when no inline blob was given and the file exists. An inline
        // VALVORIA_SELF_LICENSE or Valvoria:SelfLicense value therefore always takes priority over
        // the file.
        if (string.IsNullOrWhiteSpace(valvoriaSelfLicenseJson) && !string.IsNullOrWhiteSpace(valvoriaSelfLicenseFile) && File.Exists(valvoriaSelfLicenseFile))
        {
            try { valvoriaSelfLicenseJson = File.ReadAllText(valvoriaSelfLicenseFile); } catch { /* unreadable file → treated as unconfigured below */ }
        }
        const string VALVORIA_SELF_LICENSE_PUBLIC_KEY = "MIIBIjANBgkqhkiG9w0USMRWUHIHUD8TGVTMEmGGXQESe6V2LxQt9HBxhWYDv9KNXBoGaQ0X4vvT+79SPtUOLdwoX5c/P2H73LyLKOLEyy0wH+bdfM9vq2jDUq8s0AovFjOFjAyLNWaxr/tfwCsPgJrghPHRxRStSkjBWBT8kOT7H+sC+poAopTUbhUC1JHeT6Vg2pDE01qQBx379JvRDdlxOs60RvQfWtOX3GuyMKcSeko5JQkPS8+hiY+7R2mR2C0d+NZLFkAWW3rB+lwi0gQJvuGYWYv8cFIhkbtWvgWbKmXQ537ab6V/90i0R1tbSda+UJhJGES3G1uo9c8VoojskmDbYZX7CPmnaDZWM7p5GDWsl3R0FgXpBwQA93sIAUAUEFGR"; // Valvoria's own fixed self-license public key — deliberately not configurable: it is the trust root that makes the self-license tamper-proof.
        // Normalises the constant into the nullable verification key that is passed to every
        // SelfLicenseState.Evaluate call in Main.
        var selfLicensePublicKey = string.IsNullOrEmpty(VALVORIA_SELF_LICENSE_PUBLIC_KEY) ? null : VALVORIA_SELF_LICENSE_PUBLIC_KEY;
        // Product slug the self-license is checked against. This setting has no configuration-file
        // fallback, only the environment variable or the fixed default.
        var valvoriaSelfLicenseProductSlug = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_PRODUCT") ?? "valvoria-self-hosted";
        // Same positive-integer rule as the lease TTL: anything unparsable or not above zero
        // becomes 15. Every Evaluate call receives this as its grace-days argument.
        int valvoriaSelfLicenseGraceDays = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_GRACE_DAYS"), out var _slg) && _slg > 0 ? _slg : 15;
        var valvoriaSelfLicenseTenantId = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_TENANT") ?? builder.Configuration["Valvoria:SelfLicenseTenant"];
        // Operator mode needs both a non-empty platform token and a self-license that grants the
        // operator feature. Because of &&, Evaluate is not called at all when no platform token is
        // set. Both time arguments here are the current UTC time, so no database read is involved.
        // The state stored at the end of startup is evaluated with a different start time.
        var operatorMode = !string.IsNullOrEmpty(valvoriaPlatformToken) && SelfLicenseState.Evaluate(valvoriaSelfLicenseJson, selfLicensePublicKey, valvoriaSelfLicenseProductSlug, DateTime.UtcNow, DateTime.UtcNow, valvoriaSelfLicenseGraceDays).HasFeature("<operator-feature>");
        // Case-insensitive set of plan keys. Entries are split on commas, trimmed and empty pieces
        // dropped, so ' Scale,,enterprise ' yields {Scale, enterprise}, and 'scale' still matches
        // 'Scale'.
        var coverageEntitledPlans = new HashSet<string>((Environment.GetEnvironmentVariable("VALVORIA_COVERAGE_PLANS") ?? "scale,enterprise").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);

        // The DbContext is scoped: one instance per request or created scope. Every handler below
        // that takes ValvoriaDbContext receives the instance belonging to its own request.
        builder.Services.AddDbContext<ValvoriaDbContext>(options => options.UseNpgsql(valvoriaConnString));
        // These services are registered scoped like the DbContext, so each request gets fresh
        // instances; handlers receive them by parameter injection.
        builder.Services.AddScoped<ActivationService>();
        builder.Services.AddScoped<ExportService>();
        builder.Services.AddScoped<ResellerService>();
        builder.Services.AddScoped<BulkAdminService>();
        builder.Services.AddScoped<TransferService>();
        builder.Services.AddScoped<FulfillmentService>();
        builder.Services.AddScoped<TeamService>();
        builder.Services.AddScoped<AuditService>();
        builder.Services.AddScoped<CreditService>();
        // A single shared holder for the self-license state. Its State is assigned once in the
        // startup scope, then read by the activation, validation, dashboard, account, product and
        // license-creation handlers.
        builder.Services.AddSingleton<SelfLicenseHolder>();

        // Portal secret handed to PortalLinks.ApproveLink when a team invite is requested; null
        // when neither source sets it.
        var valvoriaPortalSecret = Environment.GetEnvironmentVariable("VALVORIA_PORTAL_SECRET") ?? builder.Configuration["Valvoria:PortalSecret"];
        var valvoriaPublicUrl = Environment.GetEnvironmentVariable("VALVORIA_PUBLIC_URL") ?? builder.Configuration["Valvoria:PublicUrl"] ?? ""; // base URL used to build portal links in e-mails
        var valvoriaVendorEmail = Environment.GetEnvironmentVariable("VALVORIA_VENDOR_EMAIL") ?? builder.Configuration["Valvoria:VendorEmail"]; // optional support address shown to licensees
        // Brand settings are read from configuration first. They are replaced by the neutral brand
        // just below unless this instance is in operator mode or licensed for white-labelling.
        var brand = BrandConfig.FromConfiguration(builder.Configuration);
        // Re-evaluates the self-license with the current time for both time arguments, as at the
        // operator check. Configured branding survives only when that evaluation grants the
        // white-label feature.
        if (!operatorMode && !SelfLicenseState.Evaluate(valvoriaSelfLicenseJson, selfLicensePublicKey, valvoriaSelfLicenseProductSlug, DateTime.UtcNow, DateTime.UtcNow, valvoriaSelfLicenseGraceDays).HasFeature("<white-label-feature>"))
        {
            brand = BrandConfig.Neutral;
        }
        // Registered after the gate. Injected BrandConfig, the SMTP sender name, the /branding
        // endpoint and team-invite emails therefore all see the gated brand, not the raw
        // configuration.
        builder.Services.AddSingleton(brand);

        // The raw host is kept in its own variable because its emptiness selects the email sender
        // implementation below.
        var smtpHost = Environment.GetEnvironmentVariable("VALVORIA_SMTP_HOST") ?? builder.Configuration["Valvoria:Smtp:Host"];
        // Sender options: an unset host becomes an empty string, and an absent or unparsable port
        // falls back to 587. FromName takes the gated brand name, so a neutralised instance sends
        // mail under the neutral name.
        var smtp = new SmtpOptions
        {
            Host = smtpHost ?? "",
            Port = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_SMTP_PORT") ?? builder.Configuration["Valvoria:Smtp:Port"], out var smtpPort) ? smtpPort : 587,
            User = Environment.GetEnvironmentVariable("VALVORIA_SMTP_USER") ?? builder.Configuration["Valvoria:Smtp:User"],
            Password = Environment.GetEnvironmentVariable("VALVORIA_SMTP_PASSWORD") ?? builder.Configuration["Valvoria:Smtp:Password"],
            FromAddress = Environment.GetEnvironmentVariable("VALVORIA_SMTP_FROM") ?? builder.Configuration["Valvoria:Smtp:From"] ?? "no-reply@localhost",
            FromName = brand.Name,
        };
        builder.Services.AddSingleton(smtp);
        // A non-empty SMTP host selects the real SMTP sender; otherwise the logging sender is
        // registered. Code that produces mail runs unchanged either way.
        if (!string.IsNullOrEmpty(smtpHost))
            builder.Services.AddSingleton<IEmailSender, SmtpEmailSender>();
        else
            builder.Services.AddSingleton<IEmailSender, LoggingEmailSender>();
        // KekHolder carries the possibly null key-encryption key to services as a singleton.
        builder.Services.AddSingleton(new KekHolder(valvoriaKek));
        builder.Services.AddScoped<AlertService>();
        // ActivatorUtilities builds NotificationService from the root provider, filling its
        // constructor parameters from registered services. As a singleton it lives for the whole
        // process.
        builder.Services.AddSingleton(sp => ActivatorUtilities.CreateInstance<NotificationService>(sp));
        // NotificationRunner is scoped, so each call to /internal/notifications/run resolves its
        // own instance.
        builder.Services.AddScoped(sp => ActivatorUtilities.CreateInstance<NotificationRunner>(sp));
        // Hosted services start with the host and run in the background alongside request
        // handling.
        builder.Services.AddHostedService(sp => ActivatorUtilities.CreateInstance<ExpiryNotificationService>(sp));
        // Registers WebhookDeliveryRunner as a typed HttpClient consumer.
        // ConfigureWebhookHttpClient sets up the client it receives, and
        // /internal/webhooks/deliver resolves the runner per request.
        builder.Services.AddHttpClient<WebhookDeliveryRunner>(ConfigureWebhookHttpClient);
        builder.Services.AddHostedService(sp => ActivatorUtilities.CreateInstance<WebhookDeliveryService>(sp));

        // SsoOptions is built from issuer, audience, public key and authority. Its Enabled flag
        // decides whether the license gate just below has anything to turn off.
        var sso = new SsoOptions(
            Environment.GetEnvironmentVariable("VALVORIA_SSO_ISSUER") ?? builder.Configuration["Valvoria:Sso:Issuer"],
            Environment.GetEnvironmentVariable("VALVORIA_SSO_AUDIENCE") ?? builder.Configuration["Valvoria:Sso:Audience"],
            Environment.GetEnvironmentVariable("VALVORIA_SSO_PUBLIC_KEY") ?? builder.Configuration["Valvoria:Sso:PublicKey"],
            Environment.GetEnvironmentVariable("VALVORIA_SSO_AUTHORITY") ?? builder.Configuration["Valvoria:Sso:Authority"]);
        // SSO that is configured but not licensed, outside operator mode, is replaced by an
        // all-null SsoOptions. The registered options and /auth/methods then report SSO as off.
        if (sso.Enabled && !operatorMode && !SelfLicenseState.Evaluate(valvoriaSelfLicenseJson, selfLicensePublicKey, valvoriaSelfLicenseProductSlug, DateTime.UtcNow, DateTime.UtcNow, valvoriaSelfLicenseGraceDays).HasFeature("<sso-feature>"))
        {
            sso = new SsoOptions(null, null, null, null);
        }
        builder.Services.AddSingleton(sso);

        // Normalised once, so ' Free ' becomes 'free'. The value 'off' stops self-serve trial
        // dispatch, and the value is also handed to OAuth onboarding when a sign-in has no tenant
        // yet.
        var selfSignupPlan = (Environment.GetEnvironmentVariable("VALVORIA_SELF_SIGNUP_PLAN") ?? "free").Trim().ToLowerInvariant();
        // Supabase URL, JWT secret and anon key, each possibly null. The record is registered as a
        // singleton for AuthService and also passed to /auth/methods.
        var supabaseAuth = new SupabaseAuthOptions(
            Url: Environment.GetEnvironmentVariable("VALVORIA_SUPABASE_URL") ?? builder.Configuration["Valvoria:Supabase:Url"],
            JwtSecret: Environment.GetEnvironmentVariable("VALVORIA_SUPABASE_JWT_SECRET") ?? builder.Configuration["Valvoria:Supabase:JwtSecret"],
            AnonKey: Environment.GetEnvironmentVariable("VALVORIA_SUPABASE_ANON_KEY") ?? builder.Configuration["Valvoria:Supabase:AnonKey"]);
        builder.Services.AddSingleton(supabaseAuth);
        builder.Services.AddScoped<AuthService>();

        // Each provider is built from a client-id and client-secret variable pair by
        // OAuthProviderFrom. The resulting options back /auth/methods and both OAuth routes.
        var oauth = new Valvoria.IssuingService.Services.OAuthOptions
        {
            Google = OAuthProviderFrom("VALVORIA_OAUTH_GOOGLE_CLIENT_ID", "VALVORIA_OAUTH_GOOGLE_CLIENT_SECRET"),
            GitHub = OAuthProviderFrom("VALVORIA_OAUTH_GITHUB_CLIENT_ID", "VALVORIA_OAUTH_GITHUB_CLIENT_SECRET"),
        };
        // Optional base URL, passed with the request to OAuthHelpers.BaseUrl whenever an OAuth
        // callback address is built.
        var oauthBase = Environment.GetEnvironmentVariable("VALVORIA_OAUTH_BASE_URL");
        var lsApiKey = Environment.GetEnvironmentVariable("VALVORIA_LS_API_KEY") ?? "";
        var lsStoreId = Environment.GetEnvironmentVariable("VALVORIA_LS_STORE_ID") ?? "";
        // Checkout credentials count as present only when both the API key and the store id are
        // non-empty; a blank value for either leaves billingEnabled false.
        var billingEnabled = !string.IsNullOrEmpty(lsApiKey) && !string.IsNullOrEmpty(lsStoreId);
        // A dedicated HttpClient with a 15-second timeout, created once here instead of through
        // the client factory.
        var lsHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The default template carries an {ip} placeholder. Setting the variable to blank or
        // whitespace passes null to GeoIpService.
        var geoIpUrl = Environment.GetEnvironmentVariable("VALVORIA_GEOIP_URL") ?? "https://ipapi.co/{ip}/json/";
        var geo = new Valvoria.IssuingService.Services.GeoIpService(string.IsNullOrWhiteSpace(geoIpUrl) ? null : geoIpUrl);
        // One GeoIpService instance is shared by all requests; the activations listing consults it
        // for location data.
        builder.Services.AddSingleton(geo);
        // Accepts X-Forwarded-For and X-Forwarded-Proto. Clearing KnownNetworks and KnownProxies
        // removes the default loopback-only restriction. The forwarded values are then applied
        // whichever peer sends them, and RemoteIpAddress reflects the forwarded client address.
        builder.Services.Configure<Microsoft.AspNetCore.Builder.ForwardedHeadersOptions>(opts =>
        {
            opts.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
            opts.KnownNetworks.Clear();
            opts.KnownProxies.Clear();
        });
        builder.Services.AddRateLimiter(opts =>
        {
            // Rejected requests get 429 instead of the rate-limiting middleware's default of 503.
            opts.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

            // Client API policy: a fixed window of 20 requests per minute per client IP, with no
            // queue. The 21st call within the same minute is rejected immediately with 429, and
            // the count resets when the window rolls over.
            opts.AddPolicy("client", http =>
            {
                // Requests without a remote address all share the 'unknown' partition and
                // therefore a single budget.
                var ip = http.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                return RateLimitPartition.GetFixedWindowLimiter(ip, _ => new FixedWindowRateLimiterOptions { PermitLimit = 20, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 });
            });
            // Trial policy: 5 requests per hour per IP, without queueing. The sixth trial request
            // from one address within the hour gets 429.
            opts.AddPolicy("trial", http =>
            {
                var ip = http.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                return RateLimitPartition.GetFixedWindowLimiter("trial:" + ip, _ => new FixedWindowRateLimiterOptions { PermitLimit = 5, Window = TimeSpan.FromHours(1), QueueLimit = 0 });
            });
            // Auth policy: 10 requests per minute per IP. It applies to login, MFA, both Supabase
            // exchanges, /auth/me and the portal link request.
            opts.AddPolicy("auth", http =>
            {
                var ip = http.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                return RateLimitPartition.GetFixedWindowLimiter(ip, _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 });
            });
        });

        // After Build the service collection is fixed. Everything below configures the pipeline or
        // runs startup work against the built provider.
        var app = builder.Build();

        // A scope is created because the DbContext is scoped and cannot be resolved from the root
        // provider. The context is disposed when this block ends.
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ValvoriaDbContext>();
            // Relational providers get migrations with retries. Any other provider, such as an
            // in-memory one, gets its schema through EnsureCreated instead.
            if (db.Database.IsRelational())
            {
                // Defaults to 12 attempts, using the same positive-integer parsing rule as the
                // other numeric settings.
                var dbRetries = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_STARTUP_DB_RETRIES"), out var r) && r > 0 ? r : 12;
                // Waits grow by one second per attempt and are capped at five: 1, 2, 3, 4, then 5
                // seconds. With the default 12 attempts that is 1+2+3+4+5×7 = 45 seconds of
                // waiting before the twelfth try.
                for (int attempt = 1; ; attempt++)
                {
                    // break leaves the loop on the first successful Migrate. The exception filter
                    // catches only while attempt is below dbRetries, so a failure on the final
                    // attempt propagates out of Main and aborts startup.
                    try { db.Database.Migrate(); break; }
                    catch (Exception ex) when (attempt < dbRetries)
                    {
                        // The wait is computed from the attempt number before logging, so the
                        // stderr line shows the exact pause that follows.
                        var wait = TimeSpan.FromSeconds(Math.Min(5, attempt));
                        Console.Error.WriteLine($"[startup] database not ready (attempt {attempt}/{dbRetries}): {ex.Message} — retrying in {wait.TotalSeconds:0}s");
                        // A blocking sleep is used because the app is not serving requests yet.
                        Thread.Sleep(wait);
                    }
                }
            }
            else
            {
                // EnsureCreated builds the schema directly from the model, without migrations.
                db.Database.EnsureCreated();
            }

            // Seeds the tenant whose Id is 'default' only if it is absent, so restarts do not
            // duplicate it. Its creation time is read again further down for the self-license
            // evaluation.
            if (!db.Tenants.Any(t => t.Id == "default"))
            {
                db.Tenants.Add(new Tenant { Id = "default", Name = "Default", Slug = "default" });
                db.SaveChanges();
            }

            // The catalog is seeded only when the Plans table is completely empty. Once any plan
            // exists, changes to these literals do not reach an existing database; plans are then
            // maintained through /platform/plans/{key}.
            if (!db.Plans.Any())
            {
                // Five plans with SortOrder 1 to 5. Device caps rise 25, 500, 3000 and 15000,
                // while enterprise sets no price or device cap and leaves its credit-block limits
                // null. Annual prices are ten times monthly, so 49 becomes 490 and 449 becomes
                // 4490.
                db.Plans.AddRange(
                    new Plan { Key = "free", Name = "Free", PriceMonthly = 0m, PriceAnnual = 0m, MaxActiveDevices = 25, MaxProducts = 1, CoreTypesOnly = true, SelfServe = true, IsPublic = true, SortOrder = 1, EventWebhooksEnabled = false, UsageHistoryRetentionDays = 30, MaxCreditBlockAmount = 1000, CreditBlockSyncIntervalHours = 24, Tagline = "Kick the tyres on a real product.", LimitLabel = "25 active devices", FeaturesJson = PlanFeatures("25 active devices", "1 product", "Offline + online activation", "Node-locking & seats", "Entitlements & revocation", "All SDKs (.NET, Node, Python, Java)") },
                    new Plan { Key = "starter", Name = "Starter", PriceMonthly = 49m, PriceAnnual = 490m, MaxActiveDevices = 500, MaxProducts = 3, SelfServe = true, IsPublic = true, SortOrder = 2, EventWebhooksEnabled = false, UsageHistoryRetentionDays = 90, MaxCreditBlockAmount = 10000, CreditBlockSyncIntervalHours = 72, Tagline = "For your first paying customers.", LimitLabel = "500 active devices", FeaturesJson = PlanFeatures("Everything in Free", "500 active devices", "3 products", "Self-service trials", "Customer self-service portal", "Merchant-of-Record checkout", "Email support") },
                    new Plan { Key = "growth", Name = "Growth", PriceMonthly = 149m, PriceAnnual = 1490m, MaxActiveDevices = 3000, SelfServe = true, IsPublic = true, Highlight = true, SortOrder = 3, EventWebhooksEnabled = true, UsageHistoryRetentionDays = 365, MaxCreditBlockAmount = 100000, CreditBlockSyncIntervalHours = 168, Tagline = "Scaling revenue, more control.", LimitLabel = "3,000 active devices", FeaturesJson = PlanFeatures("Everything in Starter", "3,000 active devices", "Unlimited products", "Usage-based credit metering", "Outbound webhooks", "Team roles (RBAC)") },
                    new Plan { Key = "scale", Name = "Scale", PriceMonthly = 449m, PriceAnnual = 4490m, MaxActiveDevices = 15000, Sso = true, Sla = true, WhiteLabel = true, SelfServe = true, IsPublic = true, SortOrder = 4, EventWebhooksEnabled = true, UsageHistoryRetentionDays = null, MaxCreditBlockAmount = 1000000, CreditBlockSyncIntervalHours = 720, Tagline = "High volume, enterprise controls.", LimitLabel = "15,000 active devices", FeaturesJson = PlanFeatures("Everything in Growth", "15,000 active devices", "SSO (SAML / OIDC)", "White-label portal", "Priority support") },
                    new Plan { Key = "enterprise", Name = "Enterprise", Sso = true, Sla = true, WhiteLabel = true, SelfServe = false, IsPublic = true, SortOrder = 5, EventWebhooksEnabled = true, UsageHistoryRetentionDays = null, MaxCreditBlockAmount = null, CreditBlockSyncIntervalHours = null, Tagline = "Custom scale, SLA & deployment.", LimitLabel = "Unlimited devices", FeaturesJson = PlanFeatures("Everything in Scale", "Unlimited active devices", "SLA & dedicated support", "Self-hosted & air-gapped option", "Custom contract & invoicing") }
                );
                // One SaveChanges writes all five seeded rows together.
                db.SaveChanges();
            }

            // Production is decided by the hosting environment name.
            var isProd = app.Environment.IsProduction();
            // Without a KEK, Production refuses to start by throwing, while other environments
            // continue with a warning. The check runs after migration and seeding, so those have
            // already completed when the throw happens.
            if (valvoriaKek == null)
            {
                if (isProd)
                {
                    throw new InvalidOperationException("VALVORIA_KEK must be set in Production so tenant signing keys are encrypted at rest.");
                }

                app.Logger.LogWarning("VALVORIA_KEK is not set: per-tenant signing keys will be stored UNENCRYPTED. Set a 32-byte base64 KEK in production (NFR-2).");
            }

            // Reads only the creation timestamp of the default tenant. If the row cannot be found,
            // the current time is used instead.
            var defaultTenantCreatedAt = db.Tenants.Where(t => t.Id == "default").Select(t => (DateTime?)t.CreatedAt).FirstOrDefault() ?? DateTime.UtcNow;
            // Operator instances store an Unconfigured state with an explanatory message and skip
            // evaluation. Other instances pass the default tenant's creation time where the
            // earlier checks passed the current time, which ties this evaluation to when the
            // installation was first seeded.
            var selfLicense = operatorMode
                ? new SelfLicenseState { Status = SelfLicenseStatus.Unconfigured, Message = "Self-licensing does not apply to a multi-tenant SaaS operator instance." }
                : SelfLicenseState.Evaluate(valvoriaSelfLicenseJson, selfLicensePublicKey, valvoriaSelfLicenseProductSlug, defaultTenantCreatedAt, DateTime.UtcNow, valvoriaSelfLicenseGraceDays);
            // Published once to the singleton holder, and handlers read slh.State from here on. A
            // changed self-license blob therefore takes effect only after a restart.
            app.Services.GetRequiredService<SelfLicenseHolder>().State = selfLicense;
            // A valid state is logged at information level. A non-valid but enforced state logs a
            // warning with the time after which provisioning is blocked, formatted with the
            // universal 'u' pattern.
            if (selfLicense.Status == SelfLicenseStatus.Valid)
            {
                app.Logger.LogInformation("Valvoria self-license: {Message}", selfLicense.Message);
            }
            else if (selfLicense.Enforced)
            {
                app.Logger.LogWarning("Valvoria self-license [{Status}]: {Message} Provisioning blocked after {Grace:u}.", selfLicense.Status, selfLicense.Message, selfLicense.GraceUntilUtc);
            }
        }

        // English and French are the only supported cultures. Requests asking for anything else
        // fall back to the English default.
        var supportedCultures = new[] { new System.Globalization.CultureInfo("en"), new System.Globalization.CultureInfo("fr") };

        // Removes the X-Valvoria-Credential header from every request whose path is not under
        // /v1/, /webhooks/ or /internal/. Later code on any other route never sees that header.
        // The prefix tests are case-sensitive, so a path written '/V1/...' also loses the header.
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (!(path.StartsWith("/v1/") || path.StartsWith("/webhooks/") || path.StartsWith("/internal/")))
            {
                ctx.Request.Headers.Remove("X-Valvoria-Credential");
            }
            await next();
        });

        // Runs after the header strip and before the rate limiter. Rate-limit partitions and any
        // code reading Connection.RemoteIpAddress therefore see the forwarded client address.
        app.UseForwardedHeaders();

        // VALVORIA_HSTS is both a switch and a max-age. 'off' or 'false' in any case, or exactly
        // '0', disable the header. A positive integer is used directly as max-age, so
        // VALVORIA_HSTS=600 sends 'max-age=600'. Anything else, including unset, keeps HSTS on at
        // 31536000 seconds, which is 365 days.
        var hstsRaw = (Environment.GetEnvironmentVariable("VALVORIA_HSTS") ?? "").Trim();
        var hstsEnabled = !string.Equals(hstsRaw, "off", StringComparison.OrdinalIgnoreCase) && !string.Equals(hstsRaw, "false", StringComparison.OrdinalIgnoreCase) && !string.Equals(hstsRaw, "0", StringComparison.Ordinal);
        var hstsMaxAge = int.TryParse(hstsRaw, out var hstsDays) && hstsDays > 0 ? hstsDays : 31536000;
        // Headers are set before next() runs, so every response produced further down carries
        // them, including error responses and static files.
        app.Use(async (ctx, next) =>
        {
            if (hstsEnabled)
                ctx.Response.Headers["Strict-Transport-Security"] = $"max-age={hstsMaxAge}";
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["X-Frame-Options"] = "DENY";
            ctx.Response.Headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
            // no-store is set here for every response; static files set the same value again in
            // their own callback.
            ctx.Response.Headers["Cache-Control"] = "no-store";
            // The policy limits scripts, styles, images and connections to the site's own origin,
            // allows inline styles and data: images, and forbids framing, matching X-Frame-Options
            // DENY.
            ctx.Response.Headers["Content-Security-Policy"] = "default-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; script-src 'self'; connect-src 'self'; frame-ancestors 'none'";
            await next();
        });

        // Placed after forwarded-header processing, so the IP-keyed policies partition by the
        // forwarded address. There is no global limiter; endpoints opt in through
        // RequireRateLimiting.
        app.UseRateLimiter();
        app.UseStaticFiles(new StaticFileOptions { OnPrepareResponse = ctx => ctx.Context.Response.Headers["Cache-Control"] = "no-store" });
        // The default culture is en, and French is accepted through the standard request culture
        // providers.
        app.UseRequestLocalization(new RequestLocalizationOptions { DefaultRequestCulture = new Microsoft.AspNetCore.Localization.RequestCulture("en"), SupportedCultures = supportedCultures, SupportedUICultures = supportedCultures });

        // Guards every path under the /admin segment, case-insensitively, except the exact path
        // /admin/notifications/run. StartsWithSegments matches '/admin' and '/admin/licenses' but
        // not '/administrator'. A refused caller gets a plain 403 'Forbidden.' and the pipeline
        // stops. Admin endpoints run only after DashboardAccess.Allowed, given the admin token,
        // platform token and cron secret, returns true.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/admin", StringComparison.OrdinalIgnoreCase) &&
                !ctx.Request.Path.Equals("/admin/notifications/run", StringComparison.OrdinalIgnoreCase) &&
                !DashboardAccess.Allowed(ctx, valvoriaAdminToken, valvoriaPlatformToken, valvoriaCronSecret))
            {
                ctx.Response.StatusCode = 403;
                await ctx.Response.WriteAsync("Forbidden.");
                return;
            }
            await next();
        });

        // The version is taken from the assembly as major.minor.build. If the assembly has no
        // version, the fixed fallback string is reported.
        var appVersion = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "2.0.0";
        // Liveness only: it answers without touching the database.
        app.MapGet("/health", () => Microsoft.AspNetCore.Http.Results.Ok(new { status = "ok", version = appVersion }));
        // Readiness checks the database. Non-relational providers are reported ready immediately,
        // while a relational one must answer CanConnectAsync. A false result and an exception both
        // produce the same 503 problem, and the exception message goes only to stderr.
        app.MapGet("/health/ready", async (ValvoriaDbContext db) =>
        {
            if (!db.Database.IsRelational())
                return Microsoft.AspNetCore.Http.Results.Ok(new { status = "ready" });
            try
            {
                if (await db.Database.CanConnectAsync())
                    return Microsoft.AspNetCore.Http.Results.Ok(new { status = "ready" });
                return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 503, title: "Database unavailable. Try again shortly.");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[ready] {ex.Message}");
                return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 503, title: "Database unavailable. Try again shortly.");
            }
        });

        // Cron entry point that sits outside the /admin gate and calls CronOrAdminOk with the
        // admin token and cron secret instead. The days query value defaults to 5 when it is
        // absent or not an integer.
        app.MapPost("/internal/notifications/run", (HttpContext http, NotificationRunner runner) =>
        {
            if (!DashboardAccess.CronOrAdminOk(http, valvoriaAdminToken, valvoriaCronSecret))
                return Task.FromResult(Microsoft.AspNetCore.Http.Results.StatusCode(403));
            var days = int.TryParse(http.Request.Query["days"].FirstOrDefault(), out var d) ? d : 5;
            // The runner is awaited synchronously with GetAwaiter().GetResult(). Its summary is
            // wrapped in a completed Task to fit the lambda's Task return type.
            var summary = runner.RunAsync(days).GetAwaiter().GetResult();
            return Task.FromResult(Microsoft.AspNetCore.Http.Results.Ok(new { success = summary.ToString() }));
        });

        // Same cron/admin check as the notifications run. It performs one webhook delivery pass
        // and returns the summary as text.
        app.MapPost("/internal/webhooks/deliver", async (HttpContext http, WebhookDeliveryRunner runner) =>
        {
            if (!DashboardAccess.CronOrAdminOk(http, valvoriaAdminToken, valvoriaCronSecret))
                return Microsoft.AspNetCore.Http.Results.StatusCode(403);
            var summary = await runner.RunAsync();
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = summary.ToString() });
        });

        // Sends users to the locked dashboard view only when the self-license is enforced and not
        // usable; every other state redirects to plain /admin.
        app.MapGet("/dashboard", (SelfLicenseHolder slh) => Microsoft.AspNetCore.Http.Results.Redirect(slh.State.Enforced && !slh.State.LicenseUsable ? "/admin?locked=1" : "/admin"));
        app.MapGet("/platform", () => Microsoft.AspNetCore.Http.Results.Redirect("/portal"));
        // Returns the gated brand captured at startup, so a neutralised instance exposes the
        // neutral brand here.
        app.MapGet("/branding", () => Microsoft.AspNetCore.Http.Results.Ok(brand.ToDto()));

        // Before activating, a suspended or expired self-license blocks the request with 503
        // unless license checks are disabled. The refusal is audited with notification on, as
        // ServiceSuspended or ServiceExpired to match the status, and the self-license message is
        // returned as the error.
        app.MapPost("/v1/activate", async (HttpContext http, ActivateRequest request, ActivationService svc, AuditService audit, ValvoriaDbContext db, SelfLicenseHolder slh) =>
        {
            var lic = slh.State;
            if ((lic.Status == SelfLicenseStatus.Suspended || lic.Status == SelfLicenseStatus.Expired) && !lic.ChecksDisabled)
            {
                var eventType = lic.Status == SelfLicenseStatus.Suspended ? ValvoriaEvent.ServiceSuspended : ValvoriaEvent.ServiceExpired;
                await audit.RecordAsync(db, http, eventType, lic.Message, notify: true);
                return Microsoft.AspNetCore.Http.Results.Json(new { error = lic.Message }, statusCode: 503);
            }
            // WithLicense supplies the license the lambda acts on, and activation also receives
            // the client IP from GetClientIp.
            return await WithLicense(http, db, license => svc.ActivateAsync(request, GetClientIp(http), license));
        }).RequireRateLimiting("client");
        // Consume and balance use the same WithLicense wrapper and 'client' rate limit as
        // activation. They are not blocked by a suspended or expired self-license.
        app.MapPost("/v1/consume", (HttpContext http, ConsumeRequest request, CreditService credits, ValvoriaDbContext db) => WithLicense(http, db, license => credits.ConsumeAsync(request, license)))
            .RequireRateLimiting("client");

        app.MapPost("/v1/balance", (HttpContext http, ClientBalanceRequest request, CreditService credits, ValvoriaDbContext db) => WithLicense(http, db, license => credits.BalanceAsync(request, license)))
            .RequireRateLimiting("client");

        // Domains of consumer and disposable mail providers, matched case-insensitively. Trial
        // signup rejects an email whose domain is in this set with 409; trial resend does not
        // consult it.
        HashSet<string> freeEmailDomains = new(StringComparer.OrdinalIgnoreCase)
        {
            "gmail.com", "googlemail.com", "yahoo.com", "yahoo.co.uk", "yahoo.co.in", "ymail.com", "rocketmail.com",
            "hotmail.com", "hotmail.co.uk", "outlook.com", "outlook.fr", "live.com", "msn.com", "passport.com",
            "icloud.com", "me.com", "mac.com", "aol.com", "protonmail.com", "proton.me", "pm.me", "gmx.com", "gmx.net",
            "mail.com", "zoho.com", "yandex.com", "yandex.ru", "qq.com", "163.com", "126.com", "foxmail.com", "hey.com",
            "fastmail.com", "tutanota.com", "tuta.io", "hushmail.com", "inbox.com", "mailinator.com", "10minutemail.com",
            "guerrillamail.com", "yopmail.com", "trashmail.com", "getnada.com", "temp-mail.org"
        };

        // Preflight for trial signup. VALVORIA_TRIAL_CORS_ORIGIN is read on every request, so it
        // can change without a restart. The answer is 403 when there is no Origin, or when the
        // first declared origin is '*'. It is also 403 when the Origin differs from that declared
        // origin and the request's own Host differs from its host. Otherwise the answer is 204
        // with no body.
        app.MapMethods("/v1/trial", new[] { "OPTIONS" }, (HttpContext http) =>
        {
            var o = http.Request.Headers.Origin.ToString();
            var (first, _) = ResellerCavLicenses.SplitOrigins(Environment.GetEnvironmentVariable("VALVORIA_TRIAL_CORS_ORIGIN"));
            if (string.IsNullOrWhiteSpace(o) || first == "*" || (o != first && !http.Request.Host.Host.Equals(Uri.TryCreate(first, UriKind.Absolute, out var originUri) ? originUri.Host : null, StringComparison.OrdinalIgnoreCase)))
                return Microsoft.AspNetCore.Http.Results.StatusCode(403);
            return Microsoft.AspNetCore.Http.Results.NoContent();
        });
        // The POST repeats the origin check, but here a wildcard declaration is accepted and
        // answered with Access-Control-Allow-Origin '*'. Otherwise the caller's own Origin is
        // echoed. The CORS headers are set before any further check, so later error responses
        // carry them too.
        app.MapPost("/v1/trial", async (HttpContext http, TrialRequest request, ValvoriaDbContext db, NotificationService notifier) =>
        {
            var cors = http.Request.Headers.Origin.ToString();
            var (decl, wildcard) = ResellerCavLicenses.SplitOrigins(Environment.GetEnvironmentVariable("VALVORIA_TRIAL_CORS_ORIGIN"));
            if (string.IsNullOrWhiteSpace(cors) || (!wildcard && cors != decl && !http.Request.Host.Host.Equals(Uri.TryCreate(decl, UriKind.Absolute, out var originUri) ? originUri.Host : null, StringComparison.OrdinalIgnoreCase)))
                return Microsoft.AspNetCore.Http.Results.StatusCode(403);
            http.Response.Headers["Access-Control-Allow-Origin"] = wildcard ? "*" : cors;
            http.Response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
            http.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
            http.Response.Headers["Access-Control-Max-Age"] = "300";

            // Local helpers: Obtain adds the X-Valvoria-Obtain header pointing at the trial
            // verification URL. SelfServeDenied returns a 403 problem carrying the same URL plus
            // canRetryAfterActivation in its extensions.
            static void Obtain(HttpContext h) => h.Response.Headers["X-Valvoria-Obtain"] = ResellerCavLicenses.TRIAL_VERIFY_URL;
            static IResult SelfServeDenied(HttpContext h)
            {
                Obtain(h);
                return Microsoft.AspNetCore.Http.Results.Problem(
                    title: "Self-serve trials are not enabled on this Valvoria instance.",
                    detail: "Ask the vendor for a trial, or disable license enforcement in dotnet-data/config.json (LicenseEnforcement: off).",
                    statusCode: StatusCodes.Status403Forbidden,
                    extensions: new Dictionary<string, object?>
                    {
                        ["obtainLicense"] = ResellerCavLicenses.TRIAL_VERIFY_URL,
                        ["canRetryAfterActivation"] = true
                    });
            }

            // Operator instances skip the self-serve gate and dispatch through TrialService with a
            // link builder. The builder strips a trailing '/' from the public URL before appending
            // '/?token=' and the escaped token, so a token containing a space carries it as %20.
            if (operatorMode)
            {
                string issueUrl(string token) =>
                    (valvoriaPublicUrl.TrimEnd('/')) + "/?token=" + Uri.EscapeDataString(token);
                var problem = await TrialService.DispatchOperatorAsync(request, db, notifier, issueUrl);
                return problem != null ? TrialProblemResult(problem, http) : Microsoft.AspNetCore.Http.Results.Ok(new { issued = true });
            }

            // The self-serve gate lets the request through in three cases: its path is under
            // /internal, the body's Secret equals the cron secret by ordinal comparison, or tenant
            // self-serve is enabled. Any other request is refused through SelfServeDenied.
            if (!http.Request.Path.StartsWithSegments("/internal", StringComparison.OrdinalIgnoreCase) && !string.Equals(request.Secret, valvoriaCronSecret, StringComparison.Ordinal) && !TenantSelfServe.IsEnabled())
                return SelfServeDenied(http);
            // TrialOk applies a further database-backed check and answers 429 when it refuses.
            // This comes on top of the 'trial' rate-limit policy.
            if (!DashboardAccess.TrialOk(http, db))
                return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status429TooManyRequests);
            // With self signup set to 'off', every request that reached this point is refused
            // through SelfServeDenied.
            if (selfSignupPlan != "off")
            {
                // Validate reports a problem as an error key and a detail. A null for either falls
                // back to 'validation' or a generic message, so the validation dictionary never
                // uses null as a key or value.
                var validationError = request.Validate();
                if (validationError != null)
                    return Microsoft.AspNetCore.Http.Results.ValidationProblem(new Dictionary<string, string[]>
                    {
                        [validationError.Error ?? "validation"] = new[] { validationError.Detail ?? "Invalid trial request." }
                    });
                // A blank or whitespace-only full name is its own validation failure, keyed
                // 'fullName'.
                if (string.IsNullOrWhiteSpace(request.FullName))
                    return Microsoft.AspNetCore.Http.Results.ValidationProblem(new Dictionary<string, string[]>
                    {
                        ["fullName"] = new[] { "Full name is required." }
                    });
                // Takes the text after the first '@'. Validate has already run, and this domain
                // drives both the reseller check and the free-mail check.
                var emailDomain = request.Email.Split('@')[1];
                // A domain belonging to an enabled, approved reseller gets 409 with a
                // reseller-approval title, and no trial is dispatched.
                if (LicenseeReseller.FindByDomain(emailDomain) is { Enabled: true, Approved: true })
                    return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status409Conflict, title: "Reseller customer approval required");
                if (freeEmailDomains.Contains(emailDomain))
                    return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status409Conflict, title: "Personal email — request a trial from your IT department");
                // Only the dispatch result's problem decides the response; the other two tuple
                // items are discarded.
                var (dispatch, _, _) = await TrialService.DispatchTenantAsync(request, db, notifier);
                return dispatch.Problem != null ? TrialProblemResult(dispatch.Problem, http) : Microsoft.AspNetCore.Http.Results.Ok(new { sent = true });
            }
            return SelfServeDenied(http);
        }).RequireRateLimiting("trial");

        // Resend preflight, with the same rules as the signup preflight.
        app.MapMethods("/v1/trial/resend", new[] { "OPTIONS" }, (HttpContext http) =>
        {
            var o = http.Request.Headers.Origin.ToString();
            var (first, _) = ResellerCavLicenses.SplitOrigins(Environment.GetEnvironmentVariable("VALVORIA_TRIAL_CORS_ORIGIN"));
            if (string.IsNullOrWhiteSpace(o) || first == "*" || (o != first && !http.Request.Host.Host.Equals(Uri.TryCreate(first, UriKind.Absolute, out var originUri) ? originUri.Host : null, StringComparison.OrdinalIgnoreCase)))
                return Microsoft.AspNetCore.Http.Results.StatusCode(403);
            return Microsoft.AspNetCore.Http.Results.NoContent();
        });
        // Resend follows signup's order of checks but leaves out the full-name and free-mail
        // domain checks. It reports validation errors through TrialProblemResult rather than a
        // validation dictionary, and its SelfServeDenied omits the problem extensions.
        app.MapPost("/v1/trial/resend", async (HttpContext http, TrialRequest request, ValvoriaDbContext db, NotificationService notifier) =>
        {
            var cors = http.Request.Headers.Origin.ToString();
            var (decl, wildcard) = ResellerCavLicenses.SplitOrigins(Environment.GetEnvironmentVariable("VALVORIA_TRIAL_CORS_ORIGIN"));
            if (string.IsNullOrWhiteSpace(cors) || (!wildcard && cors != decl && !http.Request.Host.Host.Equals(Uri.TryCreate(decl, UriKind.Absolute, out var originUri) ? originUri.Host : null, StringComparison.OrdinalIgnoreCase)))
                return Microsoft.AspNetCore.Http.Results.StatusCode(403);
            http.Response.Headers["Access-Control-Allow-Origin"] = wildcard ? "*" : cors;
            http.Response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
            http.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
            http.Response.Headers["Access-Control-Max-Age"] = "300";

            static void Obtain(HttpContext h) => h.Response.Headers["X-Valvoria-Obtain"] = ResellerCavLicenses.TRIAL_VERIFY_URL;
            static IResult SelfServeDenied(HttpContext h)
            {
                Obtain(h);
                return Microsoft.AspNetCore.Http.Results.Problem(
                    title: "Self-serve trials are not enabled on this Valvoria instance.",
                    detail: "Ask the vendor for a trial, or disable license enforcement in dotnet-data/config.json (LicenseEnforcement: off).",
                    statusCode: StatusCodes.Status403Forbidden);
            }

            if (operatorMode)
            {
                string issueUrl(string token) =>
                    (valvoriaPublicUrl.TrimEnd('/')) + "/?token=" + Uri.EscapeDataString(token);
                // Operator resend uses the same token link builder as signup.
                var problem = await TrialService.ResendOperatorAsync(request, db, notifier, issueUrl);
                return problem != null ? TrialProblemResult(problem, http) : Microsoft.AspNetCore.Http.Results.Ok(new { sent = true });
            }

            if (!http.Request.Path.StartsWithSegments("/internal", StringComparison.OrdinalIgnoreCase) && !string.Equals(request.Secret, valvoriaCronSecret, StringComparison.Ordinal) && !TenantSelfServe.IsEnabled())
                return SelfServeDenied(http);
            if (!DashboardAccess.TrialOk(http, db))
                return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status429TooManyRequests);
            if (selfSignupPlan != "off")
            {
                var validationError = request.Validate();
                if (validationError != null)
                    return TrialProblemResult(validationError, http);
                var domain = request.Email.Split('@')[1];
                if (LicenseeReseller.FindByDomain(domain) is { Enabled: true, Approved: true })
                    return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status409Conflict, title: "Reseller customer approval required");
                var (dispatch, _, _) = await TrialService.ResendTenantAsync(request, db, notifier);
                return dispatch.Problem != null ? TrialProblemResult(dispatch.Problem, http) : Microsoft.AspNetCore.Http.Results.Ok(new { sent = true });
            }
            return SelfServeDenied(http);
        }).RequireRateLimiting("trial");

        // Validation is rate-limited like activation and passes the client IP. It also hands the
        // self-license ChecksDisabled flag to ValidateAsync.
        app.MapPost("/v1/validate", (HttpContext http, ActivateRequest request, ActivationService svc, ValvoriaDbContext db, SelfLicenseHolder slh) =>
            WithLicense(http, db, license => svc.ValidateAsync(request, GetClientIp(http), license, slh.State.ChecksDisabled))).RequireRateLimiting("client");

        // Coverage eligibility for a license key and feature is evaluated inside WithLicense,
        // calling the static CoverageService directly.
        app.MapPost("/v1/coverage", (HttpContext http, CoverageEligibilityRequest request, ValvoriaDbContext db) => WithLicense(http, db, license => CoverageService.EvaluateAsync(request.LicenseKey, request.Feature, license)))
            .RequireRateLimiting("client");

        // Self-serve seat release. No HttpContext is injected, so WithTenant receives http: null
        // and works from the license key alone. A null result from FreeActivationAsync becomes a
        // bare 403. Success is audited against the license's own tenant without notification.
        app.MapPost("/v1/free-seat", async (FreeSeatRequest request, ActivationService svc, AuditService audit, ValvoriaDbContext db) =>
        {
            var (license, error) = await WithTenant(http: null, db, request.LicenseKey);
            if (error != null) return error;
            var result = await svc.FreeActivationAsync(license!, request.MachineId);
            if (result == null) return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 403);
            await audit.RecordAsync(db, license!.TenantId, Valvoria.ValvoriaEvent.ActivationRemoved, "self-serve free", entityType: Valvoria.IssuingService.ValvoriaEntityType.License, entityId: license.Id, notify: false);
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = "ok" });
        }).RequireRateLimiting("client");
        // Fulfillment webhooks lie outside /admin, and the strip middleware spares /webhooks/, so
        // the credential header reaches them. This route calls HandleAsync without a tenant.
        app.MapPost("/webhooks/fulfill", async (HttpContext http, FulfillmentService fulfill) => await fulfill.HandleAsync(http));
        // The tenant-scoped variant looks the tenant up by Id only, not by slug. An unknown id
        // returns 404 before HandleAsync runs.
        app.MapPost("/webhooks/fulfill/{tenant}", async (HttpContext http, ValvoriaDbContext db, string tenant, FulfillmentService fulfill) =>
        {
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == tenant);
            if (t == null) return Microsoft.AspNetCore.Http.Results.NotFound();
            return await fulfill.HandleAsync(http, t);
        });

        // Rotates the fulfillment webhook secret to 32 bytes from the cryptographic generator,
        // base64-encoded into 44 characters. The old value is overwritten, and the new one is
        // returned once in the response.
        app.MapPost("/admin/webhook-secret/rotate", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db) =>
        {
            // Besides the /admin gate, this route requires the admin token through TokenAdminOk
            // and answers 401 otherwise.
            if (!DashboardAccess.TokenAdminOk(http, valvoriaAdminToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
            var t = await team.CurrentTenantAsync(db, http);
            t.WebhookSecret = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, "fulfillment webhook secret rotated");
            return Microsoft.AspNetCore.Http.Results.Ok(new { webhookSecret = t.WebhookSecret });
        });

        // Saves the tenant's outbound event webhook. TenantAdminAuth supplies either the tenant or
        // an error result.
        app.MapPost("/admin/event-webhook", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, SetEventWebhookRequest request) =>
        {
            var (t, authError) = await TenantAdminAuth(http, team, db);
            if (authError != null)
                return authError;
            if (!request.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ErrorMessages.EventWebhookHttps));
            t.EventWebhookUrl = request.Url.Trim();
            // Event names pass through ValidForWebhook; unknown ones come back null and are
            // dropped, duplicates are removed and the rest sorted. With a and b valid,
            // ['b','a','a','nonsense'] is stored as 'a,b'. An empty result, including from a null
            // list, is a 400.
            var events = request.Events == null
                ? new List<string>()
                : request.Events
                    .Select(e => ValvoriaEvent.ValidForWebhook(e)!)
                    .Where(e => e != null)
                    .Distinct()
                    .OrderBy(e => e)
                    .ToList();
            if (events.Count == 0)
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ErrorMessages.EventWebhookEventsRequired));
            t.EventWebhookEvents = string.Join(",", events);
            // Every save generates a new signing secret, so changing only the URL or the events
            // also replaces the previous secret. The response returns the new secret in full while
            // the URL is masked.
            t.EventWebhookSecret = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.EventWebhookConfigured, "event webhook configured");
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success("Event webhook saved."), eventWebhookUrl = QuietMeasure.MaskOptional(t.EventWebhookUrl), eventWebhookSecret = t.EventWebhookSecret, events = t.EventWebhookEvents.Split(',', StringSplitOptions.RemoveEmptyEntries) });
        });

        // Read view: the URL is masked, and only whether a secret exists is reported, never its
        // value.
        app.MapGet("/admin/event-webhook", async (HttpContext http, TeamService team, ValvoriaDbContext db) =>
        {
            var (t, authError) = await TenantAdminAuth(http, team, db);
            if (authError != null)
                return authError;
            return Microsoft.AspNetCore.Http.Results.Ok(new { eventWebhookUrl = QuietMeasure.MaskOptional(t.EventWebhookUrl), hasEventWebhookSecret = !string.IsNullOrWhiteSpace(t.EventWebhookSecret), events = t.EventWebhookEvents.Split(',', StringSplitOptions.RemoveEmptyEntries) });
        });

        // Delivery log for the tenant, newest first. status filters by exact match. take defaults
        // to 100 and is capped at 500, so take=1000 returns at most 500 rows.
        app.MapGet("/admin/event-webhook/deliveries", async (HttpContext http, TeamService team, ValvoriaDbContext db, int? take, string? status) =>
        {
            var (t, authError) = await TenantAdminAuth(http, team, db);
            if (authError != null)
                return authError;
            var query = db.EventDeliveries.AsNoTracking().Where(d => d.TenantId == t.Id);
            if (!string.IsNullOrWhiteSpace(status))
                query = query.Where(d => d.Status == status);
            var deliveries = await query.OrderByDescending(d => d.CreatedAt).Take(Math.Min(take ?? 100, 500)).ToListAsync();
            // Projects each row into the API shape, where occurredAt and createdAt both carry the
            // same CreatedAt value.
            var list = deliveries.ConvertAll(d => new
            {
                id = d.Id.ToString(),
                occurredAt = d.CreatedAt,
                createdAt = d.CreatedAt,
                d.Event,
                d.KeyPrefix,
                d.EntityType,
                d.EntityId,
                status = d.Status,
                d.Attempts,
                responseStatus = d.LastStatus,
                d.LastError,
                nextAttemptAt = d.NextAttempt,
                deliveredAt = d.DeliveredAt,
            });
            return Microsoft.AspNetCore.Http.Results.Ok(new { deliveries = list });
        });

        // Removing the webhook clears URL and secret and resets the event list to licenseActivated
        // and licenseRevoked rather than leaving it empty.
        app.MapDelete("/admin/event-webhook", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db) =>
        {
            var (t, authError) = await TenantAdminAuth(http, team, db);
            if (authError != null)
                return authError;
            t.EventWebhookUrl = "";
            t.EventWebhookSecret = "";
            t.EventWebhookEvents = "licenseActivated,licenseRevoked";
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.EventWebhookConfigured, "event webhook removed");
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success("Event webhook removed.") });
        });

        // Platform-token route where the tenant can be named by Id or by slug. It generates and
        // returns a new fulfillment secret as the admin rotation does, but writes no audit entry.
        app.MapPost("/platform/tenants/{id}/rotate-webhook-secret", async (HttpContext http, ValvoriaDbContext db, string id) =>
        {
            if (!DashboardAccess.PlatformOk(http, valvoriaPlatformToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id || x.Slug == id);
            if (t == null) return Microsoft.AspNetCore.Http.Results.NotFound();
            t.WebhookSecret = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            await db.SaveChangesAsync();
            return Microsoft.AspNetCore.Http.Results.Ok(new { webhookSecret = t.WebhookSecret });
        });

        // Imports or generates a tenant signing key. A blank body generates a fresh pair and keeps
        // its second element, the private signing key. SigningProvider.FromSigningKey serves as
        // the parser: if it throws, its message becomes a 400 and nothing is saved.
        app.MapPost("/platform/tenants/{id}/signing-key", async (HttpContext http, ValvoriaDbContext db, string id, ImportSigningKeyRequest request) =>
        {
            if (!DashboardAccess.PlatformOk(http, valvoriaPlatformToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id || x.Slug == id);
            if (t == null) return Microsoft.AspNetCore.Http.Results.NotFound();
            var imported = string.IsNullOrWhiteSpace(request.SigningKey) ? TenantSigning.GenerateSigningKey().Item2 : request.SigningKey.Trim();
            try { _ = SigningProvider.FromSigningKey(imported); }
            catch (Exception ex) { return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ex.Message)); }
            // The public key is derived from the private one before either is stored. The response
            // returns the private key only through ExportModeOnly.
            t.PublicKey = TenantSigning.PublicFromPrivate(imported);
            t.SigningKey = imported;
            await db.SaveChangesAsync();
            return Microsoft.AspNetCore.Http.Results.Ok(new { publicKey = t.PublicKey, signingKey = MigrationService.ExportModeOnly(t.SigningKey) });
        });

        // Replaces both halves with a fresh pair from GenerateSigningKey in one tuple assignment.
        // Existing licenses are not touched by this handler.
        app.MapPost("/platform/tenants/{id}/rotate-signing-key", async (HttpContext http, ValvoriaDbContext db, string id) =>
        {
            if (!DashboardAccess.PlatformOk(http, valvoriaPlatformToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id || x.Slug == id);
            if (t == null) return Microsoft.AspNetCore.Http.Results.NotFound();
            (t.PublicKey, t.SigningKey) = TenantSigning.GenerateSigningKey();
            await db.SaveChangesAsync();
            return Microsoft.AspNetCore.Http.Results.Ok(new { publicKey = t.PublicKey, signingKey = MigrationService.ExportModeOnly(t.SigningKey) });
        });

        // Returns the public key stored on the record AdminAuth resolved for the caller.
        app.MapGet("/admin/public-key", async (HttpContext http, TeamService team, ValvoriaDbContext db) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            return Microsoft.AspNetCore.Http.Results.Ok(new { publicKey = c!.PublicKey });
        });

        // License creation runs in a fixed order. It authenticates, resolves product and version,
        // checks tier access, validates the request and applies the trial override. It then
        // derives entitlements and features, checks credit pools and plan limits, saves, and
        // creates the credit block. Each check returns early, so no license row is saved until all
        // of them have passed.
        app.MapPost("/admin/licenses", async (HttpContext http, TeamService team, AuditService audit, CreateLicenseRequest request, ValvoriaDbContext db, SelfLicenseHolder slh, CreditService credits) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            // isOperator and selfHosted widen what may be minted. Both enable the wholesale
            // checks, and operator tenants additionally skip the pool amount cap and
            // GuardMintedLicenseOptions.
            var isOperator = OperatorCreditFeatures.IsOperator(c!, operatorMode);
            var selfHosted = slh.State.PermitsFeatures;
            // The product is looked up by slug within the caller's tenant together with its tiers,
            // which the tier-access and inheritance steps read.
            var product = await db.Products.Include(p => p.Tiers).FirstOrDefaultAsync(p => p.TenantId == c!.Id && p.Slug == request.Product);
            if (product == null) return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ErrorMessages.UnknownProduct));
            // A requested product version must match a registered release of that product. Tenants
            // on the trial plan skip this check.
            if (!string.IsNullOrWhiteSpace(request.ProductVersion)
                && !c!.PlanKey.Equals(BuiltInPlanCatalog.TrialPlanKey, StringComparison.OrdinalIgnoreCase)
                && !await db.Releases.AnyAsync(r => r.TenantId == c!.Id && r.ProductId == product.Id && r.Version == request.ProductVersion!.Trim()))
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ErrorMessages.UnknownProductVersion));
            // Tier-access policy is skipped for free-trial tenants. For the others, each catalog
            // tier's comma lists are split and its node-limited ids parsed; ids that fail
            // Guid.Parse are dropped rather than failing the request.
            if (!OperatorCreditFeatures.IsFreeTrialTenant(c!))
            {
                var catalogTiers = product.Tiers.Select(tier => new PlanTierInfo(tier.Name, tier.Entitlements.Split(',', StringSplitOptions.RemoveEmptyEntries), tier.Features.Split(',', StringSplitOptions.RemoveEmptyEntries), tier.NodeLimitedIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => { try { return Guid.Parse(x); } catch { return (Guid?)null; } }).Where(x => x != null).Select(x => x!.Value).ToHashSet())).ToList();
                // The policy call runs through DbYield, and a failed result is converted straight
                // into the response.
                var allowedTierResult = await DbYield(() => PlanCatalog.ValidateProductTierAccess(db, c!, product, request.Tier, null, catalogTiers));
                if (!allowedTierResult.Ok)
                    return allowedTierResult.ToResult();
            }

            // Tier and request validation run for every tenant; the wholesale tier check runs only
            // for self-hosted or operator minting.
            var tierError = CreateLicenseSecurity.ValidateTier(product, request.Tier);
            if (tierError != null) return tierError;
            var validationError = CreateLicenseSecurity.ValidateRequest(request, product);
            if (validationError != null) return validationError;
            if (selfHosted || isOperator)
            {
                var wholesaleError = CreateLicenseSecurity.ValidateOperatorWholesaleTier(product, request.Tier);
                if (wholesaleError != null) return wholesaleError;
            }

            // A null from ParseExpiryDate is treated as an invalid date. The expiry is fixed here,
            // before the trial override, which sets TrialExpiresAt separately.
            var expiry = CreateLicenseSecurity.ParseExpiryDate(request.ExpiryDate);
            if (expiry == null) return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ErrorMessages.InvalidExpiryDate));

            // Router-managed trial: the tenant plan wins over any request/product default,
            // and the licence mints under the reserved tier with fixed, abuse-capping limits.
            TrialLicensePolicy.Decision? trialDecision = null;
            // For a trial-plan tenant, Decide takes the product, the requested trial end and the
            // tenant's default days and device cap. Its tier and seats overwrite whatever the
            // request asked for. The trial expiry is written back as yyyy-MM-dd, and a formatting
            // failure there is ignored.
            if (c!.PlanKey.Equals(BuiltInPlanCatalog.TrialPlanKey, StringComparison.OrdinalIgnoreCase))
            {
                var trial = TrialLicensePolicy.Decide(product, request.TrialExpiresAt, TrialLicensePolicy.DefaultTrialDays(c), TrialLicensePolicy.DefaultTrialMaxDevices(c));
                if (trial.Error != null) return trial.Error;
                trialDecision = trial;
                request.Tier = trial.Value.Tier;
                request.Seats = trial.Value.Seats;
                try { request.TrialExpiresAt = trial.Value.Expiry.ToString("yyyy-MM-dd"); } catch { }
            }

            // Entitlements & features: explicit request values win, else inherit
            // from the tier, else default to the platform's full set.
            var tierClaims = product.Tiers.FirstOrDefault(tier => string.Equals(tier.Name, request.Tier, StringComparison.Ordinal));
            // Inherit returns the requested value if it is not blank, else the tier value if that
            // is not blank, else the fallback. Requested '' with tier 'x,y' gives 'x,y'; both
            // blank gives the platform default.
            string Inherit(string? requested, string? fromTier, string fallback) => !string.IsNullOrWhiteSpace(requested) ? requested! : (string.IsNullOrWhiteSpace(fromTier) ? fallback : fromTier!);
            // Canonicalisation runs before inheritance, so it is the canonical request value that
            // is tested for blankness.
            request.Entitlements = EntitlementCatalog.Canonicalize(request.Entitlements);
            request.Entitlements = Inherit(request.Entitlements, tierClaims?.Entitlements, Entitlements.Datasheet);
            request.Features = ProductFeatureCatalog.Canonicalize(request.Features);
            request.Features = Inherit(request.Features, tierClaims?.Features, Features.SingleProduct);
            // Node-limited entitlements are cut down to those present in the final entitlement
            // set, both as names and as ids. A null id list stays null.
            request.NodeLimitedEntitlements = EntitlementCatalog.IntersectWith(request.NodeLimitedEntitlements, request.Entitlements);
            request.NodeLimitedEntitlementIds = request.NodeLimitedEntitlementIds == null ? null : EntitlementCatalog.IdsIntersectWith(request.NodeLimitedEntitlementIds, request.Entitlements);
            // Without the Datasheet entitlement no node-limited entitlements survive, so both the
            // names and the ids are cleared.
            if (!request.Entitlements.Contains(Entitlements.Datasheet))
            {
                request.NodeLimitedEntitlements = "";
                request.NodeLimitedEntitlementIds = new List<Guid>();
            }
            // Operator and self-hosted licences mint vendor wholesale entitlements;
            // the tenant GuardMintedLicenseOptions check below enforces the plan ceiling.
            if ((isOperator || selfHosted) && credits.TryValidateWholesaleEntitlementSubset(request.Entitlements!, out var wholesaleEntitlementError) == false)
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(wholesaleEntitlementError ?? ErrorMessages.WholesaleEntitlementAboveCap));
            // Credit pools named in the request are validated against the tenant and the
            // entitlements. Operators skip only the maximum block amount limit, while ordinary
            // tenants have it enforced.
            if (!isOperator)
            {
                var credLicenseError = credits.ValidateAndResolvePoolsForMint(c!.Id, request.Entitlements!, request.CreditPools);
                if (credLicenseError != null)
                    return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(credLicenseError));
            }
            else
            {
                var operatorCredError = credits.ValidateAndResolvePoolsForMint(c!.Id, request.Entitlements!, request.CreditPools, enforceMaxCreditBlockAmount: false);
                if (operatorCredError != null)
                    return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(operatorCredError));
            }
            if (!isOperator) LicenseService.GuardMintedLicenseOptions(product, request.Tier, request.Features, request.Entitlements);
            // Trial mints are checked once more against the abuse cap, using the final tier,
            // seats, entitlements and features after every override and inheritance step.
            if (trialDecision is { } trialBounds && CreateLicenseSecurity.ValidateTrialAbuseCap(trialBounds, product, request.Tier, request.Seats, request.Entitlements, request.Features) is { } trialAbuse)
                return trialAbuse;

            // Before a trial mint, FreeTrialQuotaService removes the tenant's earlier trial
            // licenses for this product.
            if (trialDecision != null)
                await FreeTrialQuotaService.DeleteTrialLicensesForMintAsync(db, c!, product.Id);
            // IssueLicense builds the license entity from the resolved values. Its second tuple
            // element is discarded, and the tenant id is set afterwards.
            var (lic, _) = ActivationService.IssueLicense(product, request.Tier, request.Seats, expiry, request.Licensee, request.LicenseeEmail, request.Entitlements, true, null, request.NodeLimited, request.Features, request.NodeLimitedEntitlements, nodeLimitedEntitlementIds: request.NodeLimitedEntitlementIds, productVersion: request.ProductVersion);
            // A trial decision carrying a quota stamps its quota key on the license before it is
            // saved.
            if (trialDecision is { Quota: { } quota })
                lic.TrialQuotaKey = quota.TrialQuotaKey;
            lic.TenantId = c!.Id;
            db.Licenses.Add(lic);
            // For a trial, a PostgreSQL raise_exception (P0001) or unique_violation (23505) on
            // save becomes a 409 with code trial_limit_reached. The same errors on a non-trial
            // save, and any other error, propagate.
            try
            {
                await db.SaveChangesAsync();
            }
            catch (DbUpdateException e) when (e.InnerException is Npgsql.PostgresException { SqlState: "P0001" or "23505" } && trialDecision != null)
            {
                return Microsoft.AspNetCore.Http.Results.Problem(title: "Not eligible for another trial. Activate an approved license for this product first.", statusCode: StatusCodes.Status409Conflict, extensions: new Dictionary<string, object?> { ["code"] = "trial_limit_reached" });
            }
            // The product's issued counter is incremented after the license row is saved, and a
            // later SaveChanges persists it.
            product.LicensesIssued += 1;
            // Clears the tenant's unassigned SSO claim quota rows for this product with a
            // set-based delete. If that delete throws, the tracker is cleared and the product's
            // trial licenses are removed again. The license and a counter increment are then
            // re-added and saved.
            try
            {
                await db.SsoClaimQuotas.Where(s => s.TenantId == c!.Id && s.ProductId == product.Id && s.SourceLicenseId == null).ExecuteDeleteAsync();
            }
            catch
            {
                db.ChangeTracker.Clear();
                await FreeTrialQuotaService.DeleteTrialLicensesForMintAsync(db, c!, product.Id);
                if (trialDecision is { Quota: { } quota2 })
                    lic.TrialQuotaKey = quota2.TrialQuotaKey;
                db.Licenses.Add(lic);
                product.LicensesIssued += 1;
                await db.SaveChangesAsync();
            }

            // Ordinary tenants get the credit block created with cap enforcement. An
            // InvalidOperationException there clears the tracker, repeats the quota-row and trial
            // cleanup, and returns its message as 400. Operators create the block without the cap
            // and without a catch.
            if (!isOperator)
            {
                try
                {
                    await credits.CreateBlockAsync(c!, lic.Id, request.Entitlements!, license: lic);
                }
                catch (InvalidOperationException ex)
                {
                    db.ChangeTracker.Clear();
                    try
                    {
                        await db.SsoClaimQuotas.Where(s => s.TenantId == c!.Id && s.ProductId == product.Id && s.SourceLicenseId == null).ExecuteDeleteAsync();
                    }
                    catch { }
                    await FreeTrialQuotaService.DeleteTrialLicensesForMintAsync(db, c!, product.Id);
                    return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ex.Message));
                }
            }
            else
            {
                await credits.CreateBlockAsync(c!, lic.Id, request.Entitlements!, license: lic, enforceMaxCreditBlockAmount: false);
            }

            // The audit entry names the product slug and tier and points to the new license id.
            await audit.RecordAsync(db, http, ValvoriaEvent.LicenseCreated, $"{product.Slug} {request.Tier}", entityType: ValvoriaEntityType.License, entityId: lic.Id);
            // The response carries the key, the trimmed license file and split feature and
            // entitlement lists. The credit pool ids are taken from the request.
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                success = MigrationService.Success(ErrorMessages.LicenseCreated),
                licenseKey = lic.Key,
                licenseFile = lic.File?.TrimEnd(),
                tier = lic.Tier,
                seats = lic.Seats,
                expiryDate = lic.ExpiryDate?.ToString("yyyy-MM-dd"),
                licensee = lic.Licensee,
                licenseeEmail = lic.LicenseeEmail,
                product = product.Slug,
                features = lic.Features.Split(',', StringSplitOptions.RemoveEmptyEntries),
                entitlements = lic.Entitlements.Split(',', StringSplitOptions.RemoveEmptyEntries),
                nodeLimited = lic.NodeLimited,
                nodeLimitedEntitlements = lic.NodeLimitedEntitlements.Split(',', StringSplitOptions.RemoveEmptyEntries),
                nodeLimitedEntitlementIds = lic.NodeLimitedEntitlementIds,
                creditPoolIds = request.CreditPools.Select(c => c.PoolId.ToString()).ToList(),
            });
        });

        // Returns details for a license id inside the caller's tenant. An id that is not a GUID
        // yields a 200 with a NotFound error body rather than a 404, as on the other license
        // routes.
        app.MapGet("/admin/licenses/{id}", async (HttpContext http, TeamService team, ValvoriaDbContext db, string id) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId))
                return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });

            // GetInfoForTenantAsync takes the expiry and lease predicates from ActivationService
            // and returns a function of the id. That function is applied to licId to produce the
            // body.
            var result = await LicenseService.GetInfoForTenantAsync(c!, db, licId, ActivationService.IsExpired, ActivationService.IsMachineWithinLease);
            return Microsoft.AspNetCore.Http.Results.Ok(result(licId));
        });

        // Search with optional filters and paging. A null query becomes empty and page defaults to
        // 1, while pageSize is passed through as given.
        app.MapGet("/admin/licenses", async (HttpContext http, TeamService team, string query, ValvoriaDbContext db, string? status, string? sort, string? dir, string? type, int? page, string? productSlug, string? email, int? pageSize) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            return Microsoft.AspNetCore.Http.Results.Ok(await LicenseService.SearchLicensesAsync(c!, db, query ?? "", status, sort, dir, type, page ?? 1, productSlug, email, pageSize));
        });

        // Revocation list per product slug, holding revoked licenses of the tenant up to
        // PlanLimits.MaxExportRows. revokedMachineIds flattens the Ids of each revoked license's
        // activation rows.
        app.MapGet("/admin/revocation-list", async (HttpContext http, TeamService team, string type, ValvoriaDbContext db) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            // type must name a product slug; a blank value gives a 400 problem.
            if (string.IsNullOrWhiteSpace(type))
                return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status400BadRequest, title: "type=<product-slug> is required");

            var projection = db.Licenses
                .Where(l => l.TenantId == c!.Id && l.Product.Slug == type)
                .Select(l => new { l.Key, l.RevokedAt, MachineIds = l.Activations.Select(a => (Guid?)a.Id).ToArray() });
            var revokedEntries = await projection.Where(x => x.RevokedAt != null).Take(PlanLimits.MaxExportRows).ToListAsync();
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                revokedIds = revokedEntries.Select(x => x.Key).ToList(),
                revokedMachineIds = revokedEntries.SelectMany(x => x.MachineIds.Where(id => id != null).Select(id => id!.Value)).ToList(),
            });
        });

        // CSV export of the tenant's licenses for one product. ExportCsvAsync returns rows,
        // columns and a truncation flag, which CsvDownload turns into the file response.
        app.MapGet("/admin/export", async (HttpContext http, TeamService team, ValvoriaDbContext db, string type, ExportService exporter) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (string.IsNullOrWhiteSpace(type))
                return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status400BadRequest, title: "type=<product-slug> is required");

            var (rows, cols, truncated) = await exporter.ExportCsvAsync(db, c!.Id, db.Licenses.Where(l => l.TenantId == c.Id && l.Product.Slug == type));
            return CsvDownload(rows, cols, truncated);
        });

        // Tenant statistics, computed through DbYield and wrapped in the Ok envelope helper.
        app.MapGet("/admin/stats", async (HttpContext http, TeamService team, ValvoriaDbContext db) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;

            var stats64 = await DbYield(() => LicenseService.StatsForTenantAsync(c!, db));
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(stats64));
        });

        // Bulk revoke. An audit entry with the count is written only when something changed and no
        // error came back.
        app.MapPost("/admin/licenses/bulk-revoke", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, BulkRevokeRequest request, BulkAdminService bulk) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var result = await DbYield(() => bulk.BulkRevokeAsync(c!, request));
            if (result.Count > 0 && result.Error == null)
                await audit.RecordAsync(db, http, ValvoriaEvent.LicenseRevoked, $"{result.Count} revoked");
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // Bulk seat change, with the same audit rule as bulk revoke.
        app.MapPost("/admin/licenses/bulk-seats", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, BulkSeatsRequest request, BulkAdminService bulk) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var result = await DbYield(() => bulk.BulkSeatsAsync(c!, request));
            if (result.Count > 0 && result.Error == null)
                await audit.RecordAsync(db, http, ValvoriaEvent.LicenseSeatsUpdated, $"{result.Count} updated");
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // A single revoke sets RevokedAt to now and Status to 'revoked' in one save. Revoking an
        // already revoked license rewrites both fields and audits again.
        app.MapPost("/admin/licenses/{id}/revoke", async (HttpContext http, TeamService team, AuditService audit, string id, ValvoriaDbContext db) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });

            var lic = await db.Licenses.FirstOrDefaultAsync(l => l.TenantId == c!.Id && l.Id == licId);
            if (lic == null) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            lic.RevokedAt = DateTime.UtcNow;
            lic.Status = "revoked";
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.LicenseRevoked, entityType: ValvoriaEntityType.License, entityId: lic.Id);
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.Revoked) });
        });

        // Transfer by license id, with the caller's IP passed to TransferService. A success that
        // carries an entity id is audited with notification, including the new holder's email.
        app.MapPost("/admin/licenses/{id}/transfer", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id, TransferRequest request, TransferService xfer) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var result = await DbYield(() => xfer.TransferByIdAsync(c!, id, request.LicenseeEmail, request.Licensee, request.RevokeExisting, http.Connection.RemoteIpAddress?.ToString()));
            if (result.Error == null && result.EntityId != null)
                await audit.RecordAsync(db, http, ValvoriaEvent.LicenseTransferred, result.Note, entityType: ValvoriaEntityType.License, entityId: Guid.Parse(result.EntityId!), holderEmail: result.LicenseeEmail, notify: true);
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // Transfer history for a license, looked up within the caller's tenant by TransferService.
        app.MapGet("/admin/licenses/{id}/transfers", async (HttpContext http, TeamService team, ValvoriaDbContext db, string id, TransferService xfer) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var result = await DbYield(() => xfer.HistoryByIdAsync(c!, id));
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // Builds a license file for download, loading the product and its tiers for the builder. A
        // revoked license gets a LicenseRevoked error instead. Each issued file is audited without
        // notification.
        app.MapGet("/admin/licenses/{id}/file", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });

            var lic = await db.Licenses.Include(l => l.Product).ThenInclude(p => p.Tiers).FirstOrDefaultAsync(l => l.TenantId == c!.Id && l.Id == licId);
            if (lic == null) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            if (lic.RevokedAt != null) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.LicenseRevoked });
            await audit.RecordAsync(db, http, ValvoriaEvent.LicenseFileIssued, entityType: ValvoriaEntityType.License, entityId: lic.Id, notify: false);
            return Microsoft.AspNetCore.Http.Results.Ok(PortalService.BuildLicenseFile(lic, null));
        });

        // Admin coverage management ---------------------------------------

        app.MapGet("/admin/licenses/{id}/coverage", async (HttpContext http, TeamService team, ValvoriaDbContext db, string id) =>
        {
            // Coverage view: tenant membership is checked first with AnyAsync. Only then is the
            // full license loaded with product and tiers by id alone, relying on that check.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId) || await db.Licenses.AnyAsync(l => l.TenantId == c!.Id && l.Id == licId) == false)
                return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var license = await db.Licenses.Include(l => l.Product).ThenInclude(p => p.Tiers).FirstAsync(l => l.Id == licId);
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(await CoverageService.ViewAsync(license)));
        });

        // Adding coverage grants needs an existing license in the tenant and coverage entitlement
        // for its product slug. A null slug is checked as an empty one.
        app.MapPost("/admin/licenses/{id}/coverage/grants", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id, CoverageGrantRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var exists = await db.Licenses.AnyAsync(l => l.TenantId == c!.Id && l.Id == licId);
            if (!exists) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var product = await db.Licenses.Where(l => l.Id == licId).Select(l => l.Product.Slug).FirstOrDefaultAsync();
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, product ?? "")) is { } coverageGuard) return coverageGuard;

            // Server-side fulfillment-source invariant: the origin marker on a
            // coverage grant may only be vouched for by a verified fulfillment
            // webhook (signature + one-time event), never by an admin-submitted
            // source. A caller-supplied Source="fulfillment" is rejected outright.
            if (CoverageService.IsReservedFulfillmentSource(request.Source))
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From("source=fulfillment is reserved for verified fulfillment webhooks."));

            // Grants are applied through DbYield. Any result that is not Ok is returned as-is; on
            // success the source slugs are audited.
            var grantResult = await DbYield(() => CoverageService.AddGrantsAsync(licId, c!.Id, request.Grants));
            if (grantResult is not { Ok: true } success)
                return grantResult.ToResult();
            await audit.RecordAsync(db, http, ValvoriaEvent.CoverageChanged, $"add:{string.Join(",", request.Grants.Select(g => g.SourceProductSlug))}");
            // The response lists the source feeds, releases, product ids and entitlements from the
            // grant result, with autoResolvedFrom defaulting to an empty string.
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = false, sourceFeeds = success.SourceFeeds, sourceReleases = success.SourceReleases, sourceProductIds = success.SourceProductIds, entitlements = success.Entitlements, autoResolvedFrom = success.AutoResolvedFrom ?? "", note = "" });
        });

        // Revokes grants by source product slug after the same tenant and entitlement checks. A
        // null slug list is audited as empty.
        app.MapPost("/admin/licenses/{id}/coverage/revoke", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id, CoverageRevokeRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var exists2 = await db.Licenses.AnyAsync(l => l.TenantId == c!.Id && l.Id == licId);
            if (!exists2) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var slug2 = await db.Licenses.Where(l => l.Id == licId).Select(l => l.Product.Slug).FirstOrDefaultAsync();
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, slug2 ?? "")) is { } coverageGuard) return coverageGuard;
            var result = await CoverageService.RevokeGrantsAsync(db, licId, request.SourceProductSlugs);
            if (result is { Ok: true } ok)
                await audit.RecordAsync(db, http, ValvoriaEvent.CoverageChanged, $"revoke:{string.Join(",", request.SourceProductSlugs ?? new List<string>())}");
            return result.ToResult();
        });

        // Sets the coverage mode, defaulting to 'fulfillment' when none is sent. The audit entry
        // records the mode exactly as requested, even when null.
        app.MapPost("/admin/licenses/{id}/coverage/mode", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id, CoverageModeRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var exists3 = await db.Licenses.AnyAsync(l => l.TenantId == c!.Id && l.Id == licId);
            if (!exists3) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var slug3 = await db.Licenses.Where(l => l.Id == licId).Select(l => l.Product.Slug).FirstOrDefaultAsync();
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, slug3 ?? "")) is { } coverageGuard) return coverageGuard;
            var result = await CoverageService.SetModeAsync(licId, request.Mode ?? "fulfillment");
            if (result.Error == null)
                await audit.RecordAsync(db, http, ValvoriaEvent.CoverageChanged, $"mode:{request.Mode}");
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // Applies a coverage preset after the same checks; the request object is passed to
        // ApplyPresetAsync unchanged.
        app.MapPost("/admin/licenses/{id}/coverage/preset", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id, CoveragePresetRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId))
                return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var exists = await db.Licenses.AnyAsync(l => l.TenantId == c!.Id && l.Id == licId);
            if (!exists)
                return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var product = await db.Licenses.Where(l => l.Id == licId).Select(l => l.Product.Slug).FirstOrDefaultAsync();
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, product ?? "")) is { } coverageGuard) return coverageGuard;
            var result = await CoverageService.ApplyPresetAsync(request);
            if (result.Error == null)
                await audit.RecordAsync(db, http, ValvoriaEvent.CoverageChanged, $"preset:{request.Preset}");
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // Runs the stale-block evaluation for a license after the same checks; nothing is audited.
        app.MapGet("/admin/licenses/{id}/coverage/block", async (HttpContext http, TeamService team, ValvoriaDbContext db, string id) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId))
                return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var exists = await db.Licenses.AnyAsync(l => l.TenantId == c!.Id && l.Id == licId);
            if (!exists)
                return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var product = await db.Licenses.Where(l => l.Id == licId).Select(l => l.Product.Slug).FirstOrDefaultAsync();
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, product ?? "")) is { } coverageGuard) return coverageGuard;
            var result = await CoverageService.RunStaleBlockAsync(db, licId);
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // Entitlement check for a capability. The slug query filters by tenant, so an empty slug
        // means the license is not in this tenant. issuedAt, when given, must parse with the
        // invariant culture and RoundtripKind, which keeps a trailing Z as UTC. productVersion is
        // trimmed, and a blank one becomes null.
        app.MapGet("/admin/licenses/{id}/coverage/check", async (HttpContext http, TeamService team, ValvoriaDbContext db, string id, string capability, string? productVersion, string? issuedAt) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var slug = await DbYield(() => db.Licenses.Where(l => l.TenantId == c!.Id && l.Id == licId).Select(l => l.Product.Slug).FirstOrDefaultAsync());
            if (string.IsNullOrEmpty(slug)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, slug)) is { } coverageGuard) return coverageGuard;
            DateTime? atUtc = null;
            if (!string.IsNullOrWhiteSpace(issuedAt))
            {
                if (!DateTime.TryParse(issuedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var t))
                    return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status400BadRequest, title: "issuedAt must be a parseable ISO date or datetime.");
                atUtc = t;
            }
            var result = await DbYield(() => CoverageService.CheckEntitlementAsync(slug, string.IsNullOrWhiteSpace(productVersion) ? null : productVersion!.Trim(), atUtc, capability, db, licId, c!.Id));
            return result.ToResult();
        });

        // Renewal ---------------------------------------------------------

        app.MapPost("/admin/licenses/{id}/renew", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id, RenewRequest request, CreditService credits) =>
        {
            // Renewal runs inside WithCreditPoolDeposit. Its post-step applies the operator credit
            // reset to the renewed license id, and its audit filter matches LicenseRenewed
            // entries.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            return await WithCreditPoolDeposit(db, credits, () => LicenseService.RenewAsync(db, c!, id, request, ActivationService.IsExpired, credits), async result =>
            {
                if (result.EntityId != null) await OperatorCreditFeatures.ApplyRenewalCreditResetAsync(db, c!, Guid.Parse(result.EntityId!));
            }, audit, t => t.KeyPrefix == ValvoriaEvent.LicenseRenewed);
        });

        // Self-serve seat release ----------------------------------------

        app.MapPost("/admin/licenses/{id}/free-seat", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id, AdminFreeSeatRequest request, ActivationService svc) =>
        {
            // Admin seat release for a license in the tenant. A null result from
            // FreeActivationAsync is a 404, and success is audited without notification.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });

            var lic = await db.Licenses.FirstOrDefaultAsync(l => l.TenantId == c!.Id && l.Id == licId);
            if (lic == null) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            var result = await svc.FreeActivationAsync(lic, request.MachineId);
            // This route answers a missing activation with 404, where the public /v1/free-seat
            // answers 403.
            if (result == null) return Microsoft.AspNetCore.Http.Results.StatusCode(404);
            await audit.RecordAsync(db, http, ValvoriaEvent.ActivationRemoved, entityType: ValvoriaEntityType.License, entityId: lic.Id, notify: false);
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.FreeSeatReleased) });
        });

        // Audit listing scoped to the tenant with optional filters; page defaults to 1.
        app.MapGet("/admin/audit", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, int? page, string? q, string? eventType, string? from, string? to, string? productSlug, string? machineId, int? pageSize) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            return Microsoft.AspNetCore.Http.Results.Ok(await audit.ListAsync(db, c!.Id, page ?? 1, q, eventType, from, to, productSlug, machineId, pageSize));
        });

        // Simulates upcoming notifications over a window of days, 5 by default. Any exception from
        // the simulation is reported as the invalid-window error.
        app.MapGet("/admin/notifications", async (HttpContext http, TeamService team, ValvoriaDbContext db, int? days) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var (view, ex) = await TryAsync(() => NotificationService.SimulateAsync(c!, db, days ?? 5));
            if (ex != null)
                return ErrorResponse.Result(ErrorMessages.InvalidNotificationWindow);
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(view!));
        });

        // Summarises this instance's self-license. The enabled list depends on ChecksDisabled, and
        // write access requires both PermitsFeatures and PofOperatorWriteOk. readonly_reason is
        // filled only when features are permitted but writing is not.
        app.MapGet("/admin/account", async (HttpContext http, TeamService team, ValvoriaDbContext db, SelfLicenseHolder slh) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var s = slh.State;
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(new
            {
                state = s.Status.ToString().ToLowerInvariant(),
                message = s.Message,
                expiresAt = s.ExpiresAtUtc?.ToString("o"),
                plan = s.GrantedPlan,
                features = s.Features.ToArray(),
                features_labels = s.Features.Select(OperatorFeatureLabels.Short).ToArray(),
                enabled = s.ChecksDisabled ? OperatorFeatureLabels.ShortList(s.Features) : CreditService.OperatorAccessList(s.Features, true),
                write_enabled = s.PermitsFeatures && CreditService.PofOperatorWriteOk(s.Features),
                readonly_reason = s.PermitsFeatures && !CreditService.PofOperatorWriteOk(s.Features) ? OperatorWriteDisabledMessage : null,
                master_license_key = s.MasterLicenseKey,
            }));
        });

        // Admin overview --------------------------------------------------

        app.MapGet("/admin/overview", async (HttpContext http, TeamService team, ValvoriaDbContext db) =>
        {
            // Dashboard overview built by AdminOverviewQueries for the caller's tenant.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var o = await DbYield(() => AdminOverviewQueries.BuildAsync(c!, db));
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(o));
        });

        // Rename workspace -----------------------------------------------

        app.MapPost("/admin/workspace", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, RenameWorkspaceRequest request) =>
        {
            // Renaming passes IntegrationUpdateGate first. The trimmed name must be 1 to
            // Limits.OrgMax characters, so a name made only of spaces is rejected.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var write = await IntegrationUpdateGate.Check(c!, db);
            if (write != null) return write;
            var name = (request.Name ?? "").Trim();
            if (name.Length == 0 || name.Length > Limits.OrgMax)
                return ErrorResponse.Result(ErrorMessages.WorkspaceNameRequired);
            c!.Name = name;
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"workspace renamed to {name}");
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.WorkspaceRenamed) });
        });

        // Alerting: email integration + threshold rules ------------------

        app.MapGet("/admin/alerts", async (HttpContext http, TeamService team, ValvoriaDbContext db) =>
        {
            // Alerting settings for the tenant. Rule projects each WebhookRule, carrying some
            // values under two names. DomainOf returns the part after the last '@', lowercased, or
            // null for blank input, no '@', or a trailing '@'.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var o = c!;
            static object Rule(WebhookRule w) => new
            {
                id = w.Id.ToString(),
                name = w.Name,
                isActive = w.Enabled,
                enabled = w.Enabled,
                eventType = w.Event,
                expiringWithinDays = w.ThresholdDays,
                thresholdDays = w.ThresholdDays,
                recipientOverride = w.RecipientEmail,
                lastRunAt = w.LastRunAt,
            };
            static string? DomainOf(string? email)
            {
                if (string.IsNullOrWhiteSpace(email)) return null;
                var at = email.LastIndexOf('@');
                return at < 0 || at == email.Length - 1 ? null : email[(at + 1)..].ToLowerInvariant();
            }
            // emailEnabled, enabled and channel all derive from the same nullable flag, where only
            // true counts as enabled. Rules are listed by name.
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(new
            {
                emailEnabled = o.AlertEmailEnabled == true,
                enabled = o.AlertEmailEnabled == true,
                channel = o.AlertEmailEnabled == true ? "email" : null as string,
                emailRecipient = o.AlertEmailRecipient ?? "",
                recipient = o.AlertEmailRecipient ?? "",
                sender = o.AlertEmailSender ?? "",
                smtpHost = o.AlertSmtpHost ?? "",
                smtpPort = o.AlertSmtpPort,
                smtpUser = o.AlertSmtpUser ?? "",
                senderDomain = DomainOf(o.AlertEmailSender),
                rules = await DbYield(() => db.WebhookRules.Where(x => x.TenantId == c!.Id).OrderBy(x => x.Name).Select(x => Rule(x)).ToListAsync()),
            }));
        });

        // Saving the email integration needs an explicit enabled state and a valid recipient,
        // accepted under either field name. An optional sender must also be a valid address.
        app.MapPost("/admin/alerts/smtp", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, AlertSmtpRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var write = await IntegrationUpdateGate.Check(c!, db);
            if (write != null) return write;
            var o = c!;
            var enabled = request.EmailEnabled ?? request.Enabled;
            if (enabled == null) return ErrorResponse.Result(ErrorMessages.EmailIntegrationStateRequired);
            var recipient = (request.EmailRecipient ?? request.Recipient)?.Trim();
            if (string.IsNullOrWhiteSpace(recipient)) return ErrorResponse.Result(ErrorMessages.AlertRecipientRequired);
            if (!Valvoria.IssuingService.Services.EmailNotifications.ValidEmail(recipient)) return ErrorResponse.Result(ErrorMessages.AlertRecipientInvalid);
            var sender = string.IsNullOrWhiteSpace(request.Sender?.Trim()) ? null : request.Sender!.Trim();
            if (sender != null && !Valvoria.IssuingService.Services.EmailNotifications.ValidEmail(sender)) return ErrorResponse.Result(ErrorMessages.AlertSenderInvalid);
            o.AlertEmailEnabled = enabled;
            o.AlertEmailRecipient = recipient;
            o.AlertEmailSender = sender;
            // SMTP fields are patch-style: null leaves the stored value, and a blank host or user
            // clears it. A password is replaced only when a non-blank one is sent, so this route
            // cannot clear the stored password.
            if (request.SmtpHost != null) o.AlertSmtpHost = string.IsNullOrWhiteSpace(request.SmtpHost) ? null : request.SmtpHost.Trim();
            if (request.SmtpPort != null) o.AlertSmtpPort = request.SmtpPort;
            if (request.SmtpUser != null) o.AlertSmtpUser = string.IsNullOrWhiteSpace(request.SmtpUser) ? null : request.SmtpUser.Trim();
            if (!string.IsNullOrWhiteSpace(request.SmtpPassword)) o.AlertSmtpPassword = request.SmtpPassword;
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"email integration: {(o.AlertEmailEnabled == true ? "enabled" : "disabled")} → {recipient}");
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.EmailIntegrationSaved), emailEnabled = o.AlertEmailEnabled == true, emailRecipient = o.AlertEmailRecipient ?? "", sender = o.AlertEmailSender ?? "", smtpHost = o.AlertSmtpHost ?? "", smtpPort = o.AlertSmtpPort, smtpUser = o.AlertSmtpUser ?? "" });
        });

        // Creates or updates an alert rule. The trimmed name must be 1 to 200 characters, and an
        // id, if given, must be a GUID.
        app.MapPost("/admin/alerts/rules", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, AlertRuleRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var write = await IntegrationUpdateGate.Check(c!, db);
            if (write != null) return write;
            static object Rule(WebhookRule w) => new
            {
                id = w.Id.ToString(),
                name = w.Name,
                isActive = w.Enabled,
                enabled = w.Enabled,
                eventType = w.Event,
                expiringWithinDays = w.ThresholdDays,
                thresholdDays = w.ThresholdDays,
                recipientOverride = w.RecipientEmail,
                lastRunAt = w.LastRunAt,
            };
            var o = c!;
            var name = (request.Name ?? "").Trim();
            if (name.Length == 0 || name.Length > 200)
                return ErrorResponse.Result(ErrorMessages.AlertRuleNameRequired);
            Guid? id = null;
            if (!string.IsNullOrWhiteSpace(request.Id))
            {
                if (!Guid.TryParse(request.Id, out var guid)) return ErrorResponse.Result(ErrorMessages.AlertRuleIdInvalid);
                id = guid;
            }
            // The event must be valid for webhooks and not built-in-only. The threshold defaults
            // to 14 and must lie within 1..3650.
            var evt = ValvoriaEvent.ValidForWebhook(request.Event ?? "");
            if (evt == null) return ErrorResponse.Result(ErrorMessages.AlertRuleEventInvalid);
            if (ValvoriaEvent.IsBuiltInOnly(evt)) return ErrorResponse.Result(ErrorMessages.AlertRuleExpiryOnly);
            var threshold = request.ThresholdDays ?? 14;
            if (threshold < 1 || threshold > 3650) return ErrorResponse.Result(ErrorMessages.AlertRuleThresholdRange);
            var recip = string.IsNullOrWhiteSpace(request.RecipientEmail) ? null : request.RecipientEmail!.Trim();
            if (recip != null && !Valvoria.IssuingService.Services.EmailNotifications.ValidEmail(recip)) return ErrorResponse.Result(ErrorMessages.AlertRecipientOverrideInvalid);

            WebhookRule row;
            // With an id, the rule must exist in this tenant, or a ValvoriaException with status
            // 404 is thrown; without one a new rule is added. Either way the same validated fields
            // are written.
            if (id != null)
            {
                row = await db.WebhookRules.FirstOrDefaultAsync(w => w.TenantId == o.Id && w.Id == id)
                      ?? throw new ValvoriaException(ErrorMessages.AlertRuleNotFound, 404);
                row.Name = name; row.Event = evt; row.ThresholdDays = threshold; row.RecipientEmail = recip;
            }
            else
            {
                row = new WebhookRule { TenantId = o.Id, Name = name, Event = evt, ThresholdDays = threshold, RecipientEmail = recip };
                db.WebhookRules.Add(row);
            }
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"alert rule saved: {name} ({evt})");
            // The saved rule is returned through the same Rule projection the listing uses, so
            // both responses share field names.
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.AlertRuleSaved), rule = Rule(row) });
        });

        // Sends a test email alert for a rule id; a false result from TestAsync becomes the
        // test-failed error.
        app.MapPost("/admin/alerts/test", async (HttpContext http, TeamService team, ValvoriaDbContext db, AlertService alerts, AlertTestRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!await alerts.TestAsync(c!, "email", request.Id))
                return ErrorResponse.Result(ErrorMessages.AlertTestFailed);
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success("Test alert sent.") });
        });

        // Offline lease issuance + device deactivation --------------------

        app.MapPost("/admin/licenses/{id}/offline-lease", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, ActivationService svc, string id, OfflineLeaseRequest request) =>
        {
            // Offline lease: LeaseDays is kept only when it lies within 1..3650, otherwise null is
            // passed. A ValvoriaException keeps its message and status; any other exception
            // becomes the invalid-challenge error.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            int? days = request.LeaseDays is > 0 and <= 3650 ? request.LeaseDays : null;
            var (result, ex) = await TryAsync(() => svc.IssueOfflineLeaseAsync(c!.Id, id, request.Activation, days));
            if (ex != null)
                return ex switch
                {
                    ValvoriaException kex => ErrorResponse.Result(kex.MessageText, kex.StatusCode),
                    _ => ErrorResponse.Result(ErrorMessages.InvalidActivationChallenge),
                };
            await audit.RecordAsync(db, http, ValvoriaEvent.OfflineLeaseIssued);
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // Deactivation needs a GUID license id and a non-blank machine id. A ValvoriaException
        // maps to its own status and a null result to 404; success is audited with the machine id.
        app.MapPost("/admin/licenses/{id}/deactivate", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, ActivationService svc, string id, DeactivateMachineRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out _) || string.IsNullOrWhiteSpace(request.MachineId))
                return ErrorResponse.Result(ErrorMessages.ValidationFailed);
            var (result, ex) = await TryAsync(() => svc.FreeActivationAsync(c!.Id, id, request.MachineId!));
            if (ex is ValvoriaException kex)
                return ErrorResponse.Result(kex.MessageText, kex.StatusCode);
            if (result == null)
                return ErrorResponse.Result(ErrorMessages.DeactivateMachineNotFound, 404);
            await audit.RecordAsync(db, http, ValvoriaEvent.ActivationRemoved, request.MachineId);
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success("Device deactivated.") });
        });

        // Starts a checkout for a plan looked up by exact key. If the plan expects a checkout id
        // but none resolves, the answer is 503. Otherwise the checkout URL or the error from the
        // checkout call is returned.
        app.MapPost("/admin/billing/checkout", async (HttpContext http, TeamService team, ValvoriaDbContext db, UpgradeCheckoutRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var plan = await db.Plans.FirstOrDefaultAsync(p => p.Key == request.PlanKey);
            if (plan == null) return ErrorResponse.Result("Unknown plan.");
            var billing = await PlanCatalog.ResolvePlanCheckoutIdAsync(db, plan);
            if (PlanCatalog.ExpectedCheckoutPlanId(plan) != null && string.IsNullOrWhiteSpace(billing.Id))
                return Microsoft.AspNetCore.Http.Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, title: "Checkout is temporarily unavailable. Try again later.");
            var (session, invError) = await LemonSqueezy.PlatformCheckoutAsync(c!.Id, plan.Key, billing.Id, lsApiKey, lsStoreId);
            return invError == null ? Microsoft.AspNetCore.Http.Results.Ok(new { url = session }) : Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(invError));
        });

        // Usage rows for a billing period. Non-operators must first have a resolvable meter for
        // that period, or they get 400.
        app.MapGet("/admin/usage", async (HttpContext http, TeamService team, ValvoriaDbContext db, string billingPeriod) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var isOperator = OperatorCreditFeatures.IsOperator(c!, operatorMode);
            if (!isOperator)
            {
                var (_, meterError) = TenantCreditMetering.ResolveMeter(c!, null, billingPeriod);
                if (meterError != null)
                    return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(meterError.Error ?? "Meter counting unavailable."));
            }
            var rows = await UsageQueries.LicenseUsageForPeriodAsync(db, c!.Id, billingPeriod);
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(rows));
        });

        // Credit pools ------------------------------------------------

        app.MapPost("/admin/credit-pools", async (HttpContext http, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, CreatePoolRequest request) =>
        {
            // Non-operator free-trial tenants may hold one credit pool, so a second creation
            // attempt answers 402 Payment Required.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!OperatorCreditFeatures.IsOperator(c!, operatorMode))
            {
                var total = await db.CreditPools.CountAsync(p => p.TenantId == c!.Id);
                if (OperatorCreditFeatures.IsFreeTrialTenant(c!) && total >= 1)
                    return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status402PaymentRequired);
            }
            var r = await credits.CreatePoolAsync(c!, request.Name, request.OrgId);
            // Pool creation is audited under an event name that WithOperatorPofPrefix prefixes for
            // operators.
            if (r.Pool != null)
                await audit.RecordAsync(db, http, OperatorCreditFeatures.WithOperatorPofPrefix(c!, operatorMode, ValvoriaEvent.PoolCreditsGranted), $"Pool \"{r.Pool.Name}\" created", entityType: "creditpool", entityId: r.Pool.Id);
            return r.Response;
        });

        // Lists pools for a billing period wrapped in the Ok envelope.
        app.MapGet("/admin/credit-pools", async (HttpContext http, TeamService team, CreditService credits, ValvoriaDbContext db, string billingPeriod) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var rows = await credits.ListPoolsAsync(c!, billingPeriod);
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(rows));
        });

        app.MapGet("/admin/credit-pools/{id}", async (HttpContext http, TeamService team, CreditService credits, ValvoriaDbContext db, string id) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var r = await credits.GetPoolViewAsync(c!, id);
            // A missing pool returns the service's own error result.
            return r.Pool != null ? Microsoft.AspNetCore.Http.Results.Ok(Ok(r.Pool)) : r.Error!.Result();
        });

        // Pool balance, optionally narrowed to one entitlement. Naming an entitlement for which
        // the pool has no balance returns InvalidEntitlement.
        app.MapGet("/admin/credit-pools/{id}/balance", async (HttpContext http, TeamService team, CreditService credits, ValvoriaDbContext db, string id, string? entitlement) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var r = await credits.GetPoolBalanceAsync(c!, id);
            if (r.Pool == null) return r.Error!.Result();
            if (entitlement != null && !r.Pool.Balances.Any(b => b.Entitlement == entitlement)) return ErrorResponse.Result(ErrorMessages.InvalidEntitlement);
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(entitlement == null ? r.Pool.Balances : r.Pool.Balances.Where(b => b.Entitlement == entitlement).ToList()));
        });

        // Grants credits to a pool and audits the amount and entitlement whenever a pool comes
        // back.
        app.MapPost("/admin/credit-pools/{id}/grant", async (HttpContext http, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string id, GrantCreditsRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var r = await credits.GrantToPoolAsync(c!, id, request.Entitlement, request.Amount);
            if (r.Pool != null)
                await audit.RecordAsync(db, http, OperatorCreditFeatures.WithOperatorPofPrefix(c!, operatorMode, ValvoriaEvent.PoolCreditsGranted), $"Granted {request.Amount} {request.Entitlement}", entityType: "creditpool", entityId: r.Pool.Id);
            return r.Response;
        });

        app.MapPost("/admin/credit-pools/{id}/topup", async (HttpContext http, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string id, TopUpRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            // Top-ups reject zero or negative amounts before the service is called, and a missing
            // note becomes empty.
            if (request.Amount <= 0) return ErrorResponse.Result("amount must be a positive integer.");
            var r = await credits.TopUpPoolAsync(c!, id, request.Entitlement, request.Amount, request.Note ?? "");
            if (r.Pool != null)
                await audit.RecordAsync(db, http, OperatorCreditFeatures.WithOperatorPofPrefix(c!, operatorMode, ValvoriaEvent.PoolCreditsGranted), $"Topped up {request.Amount} {request.Entitlement}", entityType: "creditpool", entityId: r.Pool.Id);
            return r.Response;
        });

        // Manual deduction recorded with reason 'manual'; this route writes no audit entry.
        app.MapPost("/admin/credit-pools/{id}/deduct", async (HttpContext http, TeamService team, CreditService credits, ValvoriaDbContext db, string id, DeductCreditsRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var r = await credits.DeductFromPoolAsync(c!, id, request.Entitlement, request.Amount, "manual");
            return r.Response;
        });

        // Transfers credits between pools. The caller's identity name, uppercased and empty when
        // absent, is passed to the service.
        app.MapPost("/admin/credit-pools/{id}/transfer", async (HttpContext http, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string id, TransferCreditsRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var u = (http.User.Identity?.Name ?? "").ToUpperInvariant();
            var r = await credits.TransferPoolAsync(c!, id, request.ToPoolId, request.Entitlement, request.Amount, u);
            if (r.FromPool != null)
                await audit.RecordAsync(db, http, OperatorCreditFeatures.WithOperatorPofPrefix(c!, operatorMode, ValvoriaEvent.PoolCreditsTransferred), $"Transferred {request.Amount} {request.Entitlement} → {request.ToPoolId}", entityType: "creditpool", entityId: r.FromPool.Id);
            return r.Response;
        });

        // Credit action costs ------------------------------------------

        app.MapPost("/admin/products/{slug}/action-costs", async (HttpContext http, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string slug, SetActionCostRequest request) =>
        {
            // Sets a per-action credit cost on a product, audited under the PoolCreditsGranted
            // event.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var r = await credits.SetActionCostAsync(c!.Id, slug, request.ActionCode, request.CreditCost);
            if (r.Result != null)
                await audit.RecordAsync(db, http, ValvoriaEvent.PoolCreditsGranted, $"Action cost {request.ActionCode}={request.CreditCost} on {slug}");
            return r.Response;
        });

        // A null list from ListActionCostsAsync means the product slug is unknown and is answered
        // with the 404 message.
        app.MapGet("/admin/products/{slug}/action-costs", async (HttpContext http, TeamService team, CreditService credits, ValvoriaDbContext db, string slug) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var rows = await credits.ListActionCostsAsync(c!.Id, slug);
            return rows == null ? ErrorResponse.Result(ErrorMessages.UnknownProduct404) : Microsoft.AspNetCore.Http.Results.Ok(Ok(rows));
        });

        // CreditService is resolved from RequestServices instead of a parameter. Removal is
        // audited under the same event as setting a cost.
        app.MapDelete("/admin/products/{slug}/action-costs/{action}", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, string action) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var credits = http.RequestServices.GetRequiredService<CreditService>();
            var r = await credits.RemoveActionCostAsync(c!.Id, slug, action);
            if (r.Result != null)
                await audit.RecordAsync(db, http, ValvoriaEvent.PoolCreditsGranted, $"Action cost {action} removed from {slug}");
            return r.Response;
        });

        // Credit actions -------------------------------------------------

        app.MapPost("/admin/licenses/{key}/consume", async (HttpContext http, TeamService team, CreditService credits, ValvoriaDbContext db, string key, ConsumeByActionRequest request) =>
        {
            // Consumes credits by action code. The amount defaults to 1, and any exception is
            // converted through its own Result().
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var (result, ex) = await TryAsync(() => credits.ConsumeByActionAsync(c!, key, request.LicenseKey, request.ActionCode, request.Amount ?? 1, "consume"));
            if (ex != null) return ex.Result();
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(result));
        });

        // Credit events for the tenant, newest first, up to MaxExportRows. The action filter is
        // uppercased before comparing, so 'scan' matches 'SCAN', while the license filter matches
        // the key exactly. Idempotency keys are shown through UsageQueries.Logical.
        app.MapGet("/admin/credit-events", async (HttpContext http, TeamService team, ValvoriaDbContext db, string? action, string? license) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var query = db.CreditEvents.Where(e => e.TenantId == c!.Id);
            if (action != null) query = query.Where(e => e.ActionCode == action.ToUpperInvariant());
            if (license != null) query = query.Where(e => e.LicenseKey == license);
            var events = await query.OrderByDescending(e => e.OccurredAt).Take(PlanLimits.MaxExportRows).ToListAsync();
            var rows = events.Select(e => new { id = e.Id.ToString(), type = e.Type, pool_id = e.PoolId.ToString(), license_id = e.LicenseId?.ToString() ?? "", license_key = e.LicenseKey ?? "", entitlement = e.Entitlement, action_code = e.ActionCode ?? "", amount = e.Amount, reason = e.Reason, source = e.Source, idempotency_key = UsageQueries.Logical(e.IdempotencyKey), operator_id = e.OperatorId ?? "", occurred_at = e.OccurredAt }).OrderByDescending(e => e.occurred_at).ToList();
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(rows));
        });

        app.MapGet("/admin/credit-pools/{id}/usage", async (HttpContext http, TeamService team, CreditService credits, ValvoriaDbContext db, string id, string? action, string billingPeriod) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var r = await credits.UsageAsync(c!, id, billingPeriod, action);
            if (r.Pool == null) return r.Error!.Result();
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(r.Pool));
        });

        // CSV of a pool's per-entitlement usage for the current period, with columns entitlement,
        // consumed and balance.
        app.MapGet("/admin/credit-pools/{id}/usage.csv", async (HttpContext http, TeamService team, CreditService credits, ValvoriaDbContext db, string id) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var exporter = http.RequestServices.GetRequiredService<ExportService>();
            var r = await credits.UsageAsync(c!, id, UsageQueries.CurrentPeriod());
            if (r.Pool == null) return r.Error!.Result();
            var (rows, cols, truncated) = exporter.ExportList(
                r.Pool.EntitlementUsage,
                new[] { "entitlement", "consumed", "balance" },
                u => new[] { u.Entitlement, u.Consumed.ToString(), u.Balance.ToString() });
            return CsvDownload(rows, cols, truncated);
        });

        // Tenant usage for one entitlement in the current billing period. A null result is
        // explained by resolving the meter and returning its error.
        app.MapGet("/admin/credit-usage", async (HttpContext http, TeamService team, CreditService credits, ValvoriaDbContext db, string entitlement) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var rows = await credits.TenantUsageForEntitlementAsync(c!, entitlement, TenantCreditMetering.BillingPeriodUtc());
            if (rows == null)
            {
                var (_, meterError) = TenantCreditMetering.ResolveMeter(c!, entitlement);
                return meterError!.Result();
            }
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(rows));
        });

        // Credit blocks ------------------------------

        app.MapPost("/admin/credit-pools/{id}/blocks", async (HttpContext http, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string id, IssueBlockRequest request, SelfLicenseHolder slh) =>
        {
            // Issuing a block first passes IntegrationUpdateGate in soft-redirect mode with the
            // self-license, and pool and license ids must be GUIDs. frozen is true when the
            // initial amount is positive and the returned amount has reached it. Initial 100 with
            // returned 100 gives true; initial 0 gives false.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var write = await IntegrationUpdateGate.Check(c!, db, mode: OperatorPofWriteGate.SoftRedirect, selfLicense: slh);
            if (write != null) return write;
            if (!Guid.TryParse(id, out var poolId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            if (!Guid.TryParse(request.LicenseId ?? "", out var licId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.UnknownLicense });
            // OperatorPofActRequestMode decides the block mode from the self-license and the
            // requested mode. The optional amount, sync interval, tolerance and expiry pass
            // through unchanged.
            var (block, result) = await credits.IssueBlockAsync(c!, licId, request.Entitlement, poolId, mode: credits.OperatorPofActRequestMode(slh, request.Mode), amount: request.Amount, syncIntervalHours: request.SyncIntervalHours, toleranceHours: request.ToleranceHours, expiresAt: request.ExpiresAt);
            if (block != null)
                await audit.RecordAsync(db, http, OperatorCreditFeatures.WithOperatorPofPrefix(c!, operatorMode, ValvoriaEvent.PoolCreditsTransferred), $"Block issued {request.Amount} {request.Entitlement}", entityType: "creditblock", entityId: block.Id);
            return Microsoft.AspNetCore.Http.Results.Ok(new { result, block_id = block?.Id.ToString(), mode = block?.Mode, expires_at = block?.ExpiresAt, amount = block?.InitialAmount, internal_consumption = block?.ConsumedAmount, pending_dispute = block?.DisputedAmount, vendor_fallback = block?.VendorFallbackAmount, frozen = block != null && block.InitialAmount > 0 && block.ReturnedAmount >= block.InitialAmount });
        });

        // Reconciliation with a pool lookup delegate scoped to the caller's tenant. Only a
        // reconciliation that ends frozen is audited.
        app.MapPost("/admin/credit-blocks/{blockId}/reconcile", async (HttpContext http, TeamService team, AuditService audit, CreditService credits, ValvoriaDbContext db, string blockId, ReconcileBlockRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var o = c!;
            var (result, ex) = await TryAsync(() => credits.ReconcileBlockAsync(o, blockId, request.LicenseKey, request.ReportedConsumption, request.UnreportedAmount, request.Reason, getLedgerPoolAsync: bid => db.CreditPools.FirstOrDefaultAsync(p => p.TenantId == o.Id && p.Id == bid)));
            if (ex != null) return ex.Result();
            if (result.Frozen)
                await audit.RecordAsync(db, http, ValvoriaEvent.PoolCreditsTransferred, $"Block {result.BlockId} reconciled to frozen", entityType: "creditblock", entityId: Guid.Parse(result.BlockId!));
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(result));
        });

        // stale='true' lists active blocks whose ExpiresAt has passed, and any other non-blank
        // value filters by Status. A blank value lists all blocks, newest first, up to
        // MaxExportRows.
        app.MapGet("/admin/credit-blocks", async (HttpContext http, TeamService team, ValvoriaDbContext db, string? stale) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var query = db.CreditBlocks.Where(b => b.TenantId == c!.Id);
            if (stale == "true") query = query.Where(b => b.Status == "active" && DateTime.UtcNow > b.ExpiresAt);
            else if (!string.IsNullOrWhiteSpace(stale)) query = query.Where(b => b.Status == stale);
            var blocks = await query.OrderByDescending(b => b.IssuedAt).Take(PlanLimits.MaxExportRows).ToListAsync();
            return Microsoft.AspNetCore.Http.Results.Ok(Ok(blocks.Select(b => b.ToApi()).ToList()));
        });

        app.MapGet("/admin/self-license", AdminSelfLicenseAsync);
        app.MapGet("/admin/self-diagnostics", AdminSelfDiagnosticsAsync);

        // Lists up to 200 most recent activations of a tenant license, newest first. Distinct
        // non-blank IPs are looked up in one batch when geo lookup is enabled for the tenant and
        // the service is active. Otherwise an empty case-insensitive map is used.
        app.MapGet("/admin/licenses/{id}/activations", async (HttpContext http, TeamService team, ValvoriaDbContext db, GeoIpService geo, string id) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var licId))
                return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });

            var lic = await db.Licenses.FirstOrDefaultAsync(l => l.TenantId == c!.Id && l.Id == licId);
            if (lic == null)
                return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });

            var rows = await db.Activations.Where(a => a.LicenseId == licId).OrderByDescending(a => a.ActivatedAt).Take(200).ToListAsync();
            var ips = rows.Where(a => !string.IsNullOrWhiteSpace(a.ActivatedIp)).Select(a => a.ActivatedIp!).Distinct().ToList();
            var geos = GeoIpService.EnabledFor(c, operatorMode) && geo.Active ? await geo.LookupManyAsync(ips) : new Dictionary<string, Valvoria.IssuingService.Services.GeoIpInfo>(StringComparer.OrdinalIgnoreCase);
            // Each row shows the first 12 characters of the key as keyPrefix, or the whole key
            // when it has 12 characters or fewer. location is always null, and the resolved place
            // goes in geo.
            var list = rows.ConvertAll(a =>
            {
                geos.TryGetValue(a.ActivatedIp ?? "", out var g);
                var location = g == null ? null : new { city = g.City, region = g.Region, country = g.Country, latitude = g.Lat, longitude = g.Lon };
                return new
                {
                    id = a.Id.ToString(),
                    licenseKey = lic.Key,
                    keyPrefix = lic.Key.Length > 12 ? lic.Key[..12] : lic.Key,
                    machineId = a.MachineId ?? "",
                    ip = a.ActivatedIp ?? "",
                    activatedAt = a.ActivatedAt,
                    lastVerifiedAt = a.LastSeenAt,
                    revokedAt = a.RevokedAt,
                    device = geo.AgentDevice(a.DeviceName, geos, a.ActivatedIp),
                    location = (object?)null,
                    geo = GeoIpService.EnabledFor(c, operatorMode) || geo.Active ? location : null,
                };
            });
            return Microsoft.AspNetCore.Http.Results.Ok(list);
        });

        app.MapGet("/admin/products", AdminListProductsAsync);

        // Creates or updates a product. The slug is lowercased, trimmed and has underscores turned
        // into hyphens, so 'My_App ' becomes 'my-app'. After that, only a-z, 0-9 and '-' are
        // allowed.
        app.MapPost("/admin/products", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, CreateProductRequest request, SelfLicenseHolder slh) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var slug = (request.Slug ?? "").ToLowerInvariant().Trim().Replace('_', '-');
            var name = (request.Name ?? "").Trim();
            var publicKeyInput = (request.PublicKey ?? "").Trim();
            var privateKeyInput = (request.PrivateKey ?? "").Trim();
            var ciInput = (request.ClaimIntegrityPublicKey ?? "").Trim();
            if (slug.Length == 0 || slug.Length > Limits.ProductSlugMax || !slug.All(ch => (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-'))
                return ErrorResponse.Result(ErrorMessages.ProductSlugInvalid);
            if (name.Length == 0 || name.Length > Limits.ProductNameMax)
                return ErrorResponse.Result(ErrorMessages.ProductNameRequired);
            // Public and private keys must be given together or not at all. When both are blank a
            // pair is generated, and generation errors become 400.
            if ((publicKeyInput.Length == 0) != (privateKeyInput.Length == 0))
                return ErrorResponse.Result(ErrorMessages.ProductSigningPairRequired);

            (string PublicKey, string? PrivateKey) keys;
            if (publicKeyInput.Length > 0)
            {
                if (publicKeyInput.Length > BrandRefs.KeyMax || privateKeyInput.Length > BrandRefs.KeyMax)
                    return ErrorResponse.Result(ErrorMessages.SigningKeyTooLong);
                keys = (publicKeyInput, privateKeyInput);
            }
            else
            {
                try { keys = ProductFulfillmentService.GenerateKeyPair(); }
                catch (Exception ex) { return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ex.Message)); }
            }
            if (ciInput.Length > BrandRefs.KeyMax)
                return ErrorResponse.Result(ErrorMessages.SigningKeyTooLong);

            var exists = await db.Products.FirstOrDefaultAsync(p => p.TenantId == c!.Id && p.Slug == slug);
            // Claim-integrity key precedence: the request value, then the existing product's key,
            // then the new public key.
            var claimIntegrityKey = string.IsNullOrWhiteSpace(ciInput) ? (exists?.ClaimIntegrityPublicKey ?? keys.PublicKey) : ciInput;
            // An existing slug is updated and returned early. The catalog guard, the operator
            // check and the product-count policy all run after this point, so they apply only to
            // new products.
            if (exists != null)
            {
                exists.Name = name; exists.PublicKey = keys.PublicKey; exists.ClaimIntegrityPublicKey = claimIntegrityKey; exists.Entitlements = request.Entitlements ?? exists.Entitlements ?? ""; exists.Features = request.Features ?? exists.Features ?? "";
                await db.SaveChangesAsync();
                // The private key is stored separately only when it differs from the public key.
                if (!keys.PublicKey.Equals(keys.PrivateKey, StringComparison.Ordinal))
                    await ProductSigningKeyService.StorePrivateKeyAsync(db, c!.Id, exists, keys.PrivateKey);
                await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"product: {slug}");
                return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.ProductSaved), product = exists.Slug, publicKey = exists.PublicKey, claimIntegrityPublicKey = exists.ClaimIntegrityPublicKey });
            }
            try { LicenseService.GuardProductCatalog(c!, slug, request.Entitlements, request.Features, claimIntegrityKey, slh.State.PermitsFeatures); }
            catch (ValvoriaException ke) { return ErrorResponse.Result(ke.MessageText, ke.StatusCode); }

            // Public instances must not burn an internal product name + key pair they can never use.
            if (!operatorMode && !slh.State.PermitsFeatures)
                return ErrorResponse.Result(ErrorMessages.NonOperatorProductForbidden);

            {
                var policy = await PlanCatalog.GuardNewProductAsync(db, c!);
                if (!policy.Ok)
                    return policy.ToResult();
            }

            // The product row is saved first so it has an id, then the private key is stored
            // against it.
            var product = new Product { TenantId = c!.Id, Slug = slug, Name = name, PublicKey = keys.PublicKey, ClaimIntegrityPublicKey = claimIntegrityKey };
            db.Products.Add(product);
            await db.SaveChangesAsync();

            if (!keys.PublicKey.Equals(keys.PrivateKey, StringComparison.Ordinal))
                await ProductSigningKeyService.StorePrivateKeyAsync(db, c!.Id, product, keys.PrivateKey);

            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"product: {slug}");
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.ProductSaved), product = product.Slug, publicKey = product.PublicKey, claimIntegrityPublicKey = product.ClaimIntegrityPublicKey });
        });

        // Replaces a product's signing material. A null product means the slug is unknown in this
        // tenant, and a ValvoriaException keeps its message and status.
        app.MapPost("/admin/products/{slug}/signing-key", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, ProductSigningKeyRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var (p, ex) = await TryAsync(() => ProductSigningKeyService.ReplaceSigningMaterialAsync(db, c!.Id, slug, request.SigningKey));
            if (ex is ValvoriaException kex)
                return ErrorResponse.Result(kex.MessageText, kex.StatusCode);
            if (p == null)
                return ErrorResponse.Result(ErrorMessages.UnknownProduct, 404);
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"imported product signing material: {slug}");
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.ProductSigningApplied, p), product = p.Slug, publicKey = p.PublicKey, claimIntegrityPublicKey = p.ClaimIntegrityPublicKey });
        });

        // Patch-style trial settings: each field changes only when sent. Enabling or disabling
        // passes GuardProductTrialAsync, days must lie within 0..3650 and max devices within
        // 0..100000.
        app.MapPost("/admin/products/{slug}/trial", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, ProductTrialRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var p = await db.Products.FirstOrDefaultAsync(x => x.TenantId == c!.Id && x.Slug == slug);
            if (p == null)
                return ErrorResponse.Result(ErrorMessages.UnknownProduct);
            if (request.Enabled != null)
            {
                var trialPolicy = await PlanCatalog.GuardProductTrialAsync(db, c!, p, request.Enabled.Value);
                if (!trialPolicy.Ok)
                    return trialPolicy.ToResult();
                p.TrialEnabled = request.Enabled.Value;
            }
            if (request.Days != null)
            {
                if (request.Days < 0 || request.Days > 3650)
                    return ErrorResponse.Result(ErrorMessages.ProductTrialDaysInvalid);
                p.TrialExpiryDays = request.Days;
            }
            if (request.MaxDevices != null)
            {
                if (request.MaxDevices < 0 || request.MaxDevices > 100000)
                    return ErrorResponse.Result(ErrorMessages.ProductTrialMaxDevicesInvalid);
                p.TrialMaxDevices = request.MaxDevices;
            }
            if (!string.IsNullOrWhiteSpace(request.Tier))
            {
                if (!EntitlementCatalog.IsValidId(request.Tier))
                    return ErrorResponse.Result(ErrorMessages.InvalidEntitlementIds);
                p.TrialTier = request.Tier;
            }
            // A trial product, if given, must equal the product's own slug ignoring case.
            if (!string.IsNullOrWhiteSpace(request.Product))
            {
                if (!string.Equals(request.Product, p.Slug, StringComparison.OrdinalIgnoreCase))
                    return ErrorResponse.Result(ErrorMessages.TrialProductMismatch);
                p.TrialProduct = request.Product;
            }
            // An empty tier list clears trial tiers. Otherwise every id must be valid, and the
            // list must resolve through ProductTierCatalog to a non-empty comma list.
            if (request.Tiers != null)
            {
                if (request.Tiers.Count == 0)
                    p.TrialTiers = "";
                else
                {
                    foreach (var tierId in request.Tiers)
                    {
                        if (!EntitlementCatalog.IsValidId(tierId))
                            return ErrorResponse.Result(ErrorMessages.InvalidEntitlementIds);
                    }
                    var tierContext = await ProductTierCatalog.ContextAsync(db, c!);
                    if (ProductTierCatalog.ToCommaList(request.Tiers, tierContext) is not { } tiers || tiers.Length == 0)
                        return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ErrorMessages.UnknownTrialTier));
                    p.TrialTiers = tiers;
                }
            }
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"trial: {slug} {(p.TrialEnabled == true ? "on" : "off")}");
            // Settings flagged by NeedsRepair are still saved but returned as a warning. Both
            // responses default the tier fields to 'datasheet' and the trial product to the slug.
            if (TrialEntitlementRepair.NeedsRepair(p))
                return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Warning(ErrorMessages.TrialSettingsNeedRepair), trialEnabled = p.TrialEnabled == true, days = p.TrialExpiryDays, maxDevices = p.TrialMaxDevices, trialTier = p.TrialTier ?? "datasheet", trialProduct = p.TrialProduct ?? p.Slug, trialTiers = (p.TrialTiers ?? "datasheet").Split(',', StringSplitOptions.RemoveEmptyEntries) });
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.TrialSettingsSaved), trialEnabled = p.TrialEnabled == true, days = p.TrialExpiryDays, maxDevices = p.TrialMaxDevices, trialTier = p.TrialTier ?? "datasheet", trialProduct = p.TrialProduct ?? p.Slug, trialTiers = (p.TrialTiers ?? "datasheet").Split(',', StringSplitOptions.RemoveEmptyEntries) });
        });

        // Upserts a tier into the product's JSON tier array. The trimmed name must be 1 to
        // ProductNameMax characters and may not be the reserved trial tier.
        app.MapPost("/admin/products/{slug}/tiers", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, UpsertProductTierRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var tierName = (request.Tier ?? "").Trim();
            if (tierName.Length == 0 || tierName.Length > Limits.ProductNameMax)
                return ErrorResponse.Result(ErrorMessages.ProductTierNameInvalid);
            if (string.Equals(tierName, BuiltInPlanCatalog.TrialTier, StringComparison.OrdinalIgnoreCase))
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ErrorMessages.TrialTierReserved));
            var prod = await db.Products.FirstOrDefaultAsync(p => p.TenantId == c!.Id && p.Slug == slug);
            if (prod == null) return ErrorResponse.Result(ErrorMessages.UnknownProduct404);
            // Maps canonical feature names to their positions in ProductFeatureCatalog.All and
            // keeps only positions below the Scale feature maximum. With All = [a, b, c] and
            // features 'a,c', the result is [0, 2] when that maximum is at least 3.
            static int[] ParseFeatureIndices(string csv)
            {
                var max = ProductFeatureCatalog.MaxFeatureCount(ProductFeatureCatalog.MaxFeatureTier.Scale);
                var names = ProductFeatureCatalog.Canonicalize(csv).Split(',', StringSplitOptions.RemoveEmptyEntries);
                return ProductFeatureCatalog.All
                    .Select((f, i) => (f.Id, i))
                    .Where(x => names.Contains(x.Id))
                    .Select(x => x.i)
                    .Where(i => i >= 0 && i < max)
                    .ToArray();
            }
            // Tiers JSON is parsed only when it starts with '['. Any other non-blank value is
            // treated as no tiers and is replaced on save.
            var tiers = string.IsNullOrWhiteSpace(prod.Tiers) ? new List<JsonElement>() : prod.Tiers.TrimStart().StartsWith('[') ? JsonSerializer.Deserialize<List<JsonElement>>(prod.Tiers) ?? new List<JsonElement>() : new List<JsonElement>();
            // The existing entry is matched on request.Tier as sent, while the stored name is the
            // trimmed tierName. A default JsonElement, whose ValueKind is Undefined, means no
            // match.
            var existing = tiers.FirstOrDefault(t => t.GetProperty("name").GetString() == request.Tier);
            // Fields not sent inherit from the existing entry: entitlements, features,
            // node-limited names and node-limited ids. Node-limited values are then intersected
            // with the entitlements and cleared when Datasheet is absent.
            var entitlements = EntitlementCatalog.Canonicalize(request.Entitlements ?? (existing.ValueKind == JsonValueKind.Object && existing.TryGetProperty("entitlements", out var c2) ? c2.GetString() ?? "" : ""));
            var features = ProductFeatureCatalog.Canonicalize(request.Features ?? (existing.ValueKind == JsonValueKind.Object && existing.TryGetProperty("features", out var f2) ? f2.GetString() ?? "" : ""));
            var nodeLimitedEntitlements = EntitlementCatalog.IntersectWith(request.NodeLimitedEntitlements ?? (existing.ValueKind == JsonValueKind.Object && existing.TryGetProperty("nodeLimitedEntitlements", out var nle2) ? nle2.GetString() ?? "" : ""), entitlements);
            var nleIds = request.NodeLimitedEntitlementIds ?? (existing.ValueKind == JsonValueKind.Object && existing.TryGetProperty("nodeLimitedEntitlementIds", out var nid2) ? nid2.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(Guid.Parse).ToList() : new List<Guid>());
            nleIds = EntitlementCatalog.IdsIntersectWith(nleIds, entitlements);
            if (!entitlements.Contains(Entitlements.Datasheet))
            {
                nodeLimitedEntitlements = "";
                nleIds = new List<Guid>();
            }
            // NodeLimited 1 stores nodeLimited true and lockMode 'nodeLimited', and 2 stores
            // lockMode 'cpuPinned'. Any other value stores 'none'.
            var tierEntry = JsonSerializer.SerializeToElement(new
            {
                name = tierName,
                serial = request.Serial,
                entitlements,
                features,
                entitlementIds = entitlements.Split(',', StringSplitOptions.RemoveEmptyEntries),
                featureIndices = ParseFeatureIndices(features),
                nodeLimited = (request.NodeLimited is 1 or 2 ? request.NodeLimited : 0) == 1,
                lockMode = (request.NodeLimited is 1 or 2 ? request.NodeLimited : 0) == 1 ? "nodeLimited" : request.NodeLimited == 2 ? "cpuPinned" : "none",
                nodeLimitedEntitlements,
                nodeLimitedEntitlementIds = nleIds.Select(x => x.ToString()),
                plan = request.Plan,
                trialMaxDevices = request.TrialMaxDevices,
                trialDays = request.TrialDays,
                maxCreditBlockAmount = request.MaxCreditBlockAmount,
            });
            // A matched entry is replaced at its index, otherwise the new entry is appended. The
            // whole array is then re-serialised into the product.
            if (existing.ValueKind == JsonValueKind.Object)
            {
                var idx = tiers.FindIndex(t => t.GetProperty("name").GetString() == request.Tier);
                tiers[idx] = tierEntry;
            }
            else
            {
                tiers.Add(tierEntry);
            }
            prod.Tiers = JsonSerializer.Serialize(tiers);
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"tier: {slug}/{request.Tier}");
            // GetTiers(prod) supplies the updated tier list for the response.
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.TierSaved), tiers = GetTiers(prod) });
        });

        // Registers a release version for a product. The version is required, trimmed and at most
        // 64 characters, and a min version longer than 64 is rejected.
        app.MapPost("/admin/products/{slug}/releases", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, ReleaseRegisterRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var prod = await db.Products.FirstOrDefaultAsync(p => p.TenantId == c!.Id && p.Slug == slug);
            if (prod == null) return ErrorResponse.Result(ErrorMessages.UnknownProduct404);
            if (string.IsNullOrWhiteSpace(request.Version)) return ErrorResponse.Result(ErrorMessages.ReleaseVersionRequired);
            var version = request.Version!.Trim();
            if (version.Length > 64) return ErrorResponse.Result(ErrorMessages.ReleaseVersionTooLong);
            if (request.MinVersion is { Length: > 64 } minVer && !string.IsNullOrWhiteSpace(minVer)) return ErrorResponse.Result(ErrorMessages.ReleaseMinVersionTooLong);
            var existing = await db.Releases.FirstOrDefaultAsync(r => r.TenantId == c!.Id && r.ProductId == prod.Id && r.Version == version);
            // Re-registering an existing version overwrites its label, min version, channel and
            // notes. It keeps PublishedAt unless a new one is sent and resets CreatedAt to now.
            if (existing != null)
            {
                existing.VersionLabel = request.VersionLabel?.Trim();
                existing.MinVersion = request.MinVersion?.Trim();
                existing.Channel = request.Channel?.Trim();
                existing.Notes = request.Notes?.Trim();
                existing.PublishedAt = request.PublishedAt ?? existing.PublishedAt;
                existing.CreatedAt = DateTime.UtcNow;
            }
            else
            {
                db.Releases.Add(new Release
                {
                    TenantId = c!.Id,
                    ProductId = prod.Id,
                    Version = version,
                    VersionLabel = request.VersionLabel?.Trim(),
                    MinVersion = request.MinVersion?.Trim(),
                    Channel = request.Channel?.Trim(),
                    Notes = request.Notes?.Trim(),
                    PublishedAt = request.PublishedAt,
                });
            }
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"release: {slug}/{version}");
            // The success message tells whether an existing registration was updated or a new
            // release recorded.
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(existing != null ? ErrorMessages.ReleaseRegistrationSaved : ErrorMessages.ReleaseRecorded), version });
        });

        // Releases ordered by PublishedAt, or CreatedAt when unpublished, newest first.
        app.MapGet("/admin/products/{slug}/releases", async (HttpContext http, TeamService team, ValvoriaDbContext db, string slug) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var prod = await db.Products.FirstOrDefaultAsync(p => p.TenantId == c!.Id && p.Slug == slug);
            if (prod == null) return ErrorResponse.Result(ErrorMessages.UnknownProduct404);
            var releases = await db.Releases.Where(r => r.TenantId == c!.Id && r.ProductId == prod.Id).OrderByDescending(r => r.PublishedAt ?? r.CreatedAt).Take(PlanLimits.MaxExportRows).Select(r => new { version = r.Version, versionLabel = r.VersionLabel, minVersion = r.MinVersion, channel = r.Channel, notes = r.Notes, publishedAt = r.PublishedAt, createdAt = r.CreatedAt }).ToListAsync();
            return Microsoft.AspNetCore.Http.Results.Ok(new { releases });
        });

        // Previews which releases a coverage target would include. Coverage entitlement is checked
        // before the product lookup, and supportUntil must parse invariantly. Tags are split on
        // commas and blank pieces dropped, so 'beta, ,lts' gives [beta, lts].
        app.MapGet("/admin/products/{slug}/releases/preview", async (HttpContext http, TeamService team, ValvoriaDbContext db, string slug, string? target, string? supportUntil, string? tags) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, slug)) is { } coverageGuard) return coverageGuard;
            var prod = await db.Products.FirstOrDefaultAsync(p => p.TenantId == c!.Id && p.Slug == slug);
            if (prod == null) return ErrorResponse.Result(ErrorMessages.UnknownProduct404);
            if (string.IsNullOrWhiteSpace(target)) return ErrorResponse.Result(ErrorMessages.CoverageTargetRequired);
            DateTime? cutoff = null;
            if (!string.IsNullOrWhiteSpace(supportUntil))
            {
                if (!DateTime.TryParse(supportUntil, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var t))
                    return ErrorResponse.Result(ErrorMessages.CoverageSupportUntilInvalid);
                cutoff = t;
            }
            var tagList = (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x != "").ToArray();
            var result = await CoverageService.EvaluateReleasesAsync(db, prod.Id, prod.TenantId, target!.Trim(), cutoff, tagList);
            return result.ToResult();
        });

        // Migrates coverage for a product's licenses, optionally as a dry run. The fulfillment
        // source is rejected on the request itself or on any nested grant. The body is then
        // repackaged as a single grant whose source slug is the product slug.
        app.MapPost("/admin/products/{slug}/coverage/migrate", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, CoverageGrantRequest request, bool dryRun, string? target, string? supportUntil, string? tags) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, slug)) is { } coverageGuard) return coverageGuard;
            var prod = await db.Products.FirstOrDefaultAsync(p => p.TenantId == c!.Id && p.Slug == slug);
            if (prod == null) return ErrorResponse.Result(ErrorMessages.UnknownProduct404);
            if (string.IsNullOrWhiteSpace(target)) return ErrorResponse.Result(ErrorMessages.CoverageTargetRequired);

            // Same server-side fulfillment-source invariant: a coverage grant
            // marked Source "fulfillment" must never be vouched for by an
            // unverified admin submission, neither in per-license grants nor
            // in the migrate body.
            if (CoverageService.IsReservedFulfillmentSource(request.Source)
                || (request.Grants != null && request.Grants.Any(g => CoverageService.IsReservedFulfillmentSource(g.Source))))
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From("source=fulfillment is reserved for verified fulfillment webhooks."));

            var grant = new CoverageGrantRequest { SourceProductSlug = slug, GrantedUntil = request.GrantedUntil, Source = request.Source, Grants = request.Grants };
            var grants = new[] { grant };
            DateTime? cutoff = null;
            if (!string.IsNullOrWhiteSpace(supportUntil))
            {
                if (!DateTime.TryParse(supportUntil, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var t))
                    return ErrorResponse.Result(ErrorMessages.CoverageSupportUntilInvalid);
                cutoff = t;
            }
            var tagList = (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x != "").ToArray();
            var result = await CoverageService.MigrateAsync(db, prod.Id, c!.Id, target!.Trim(), cutoff, tagList, grants, dryRun: dryRun);
            // Only a successful result is audited, with the number of licenses affected.
            if (result is { Ok: true } ok)
                await audit.RecordAsync(db, http, ValvoriaEvent.CoverageChanged, $"migrate:{slug}→{ok.Count} licences");
            return result.ToResult();
        });

        // Coverage readiness for a product slug. Success is wrapped in the Ok envelope, and errors
        // go through ToResult.
        app.MapGet("/admin/products/{slug}/coverage/readiness", async (HttpContext http, TeamService team, ValvoriaDbContext db, string slug) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, slug)) is { } coverageGuard) return coverageGuard;
            var result = await CoverageService.GetReadinessAsync(slug, c!.Id);
            if (result is { Ok: true } ok)
                return Microsoft.AspNetCore.Http.Results.Ok(Ok(ok));
            return result.ToResult();
        });

        app.MapGet("/admin/products/{slug}/coverage/export", async (HttpContext http, TeamService team, ValvoriaDbContext db, string slug, SelfLicenseHolder slh) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, slug)) is { } coverageGuard) return coverageGuard;
            // A tenant request must be tenant-bounded; the platform owner/vendor
            // (operator) is the one role allowed to pull the cross-tenant view across every tenant.
            var operatorExport = CreditService.IsOperator(c, operatorMode, slh);
            var result = await (operatorExport
                ? CoverageService.ExportAllAsync(slug, db)
                : CoverageService.ExportAllAsync(slug, db, tenantId: c!.Id));
            return result.ToResult();
        });

        // Backfills capabilities, passing null capabilities when the body is null. It is audited
        // only when something was backfilled.
        app.MapPost("/admin/products/{slug}/coverage/backfill", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, CoverageBackfillRequest? request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, slug)) is { } coverageGuard) return coverageGuard;
            var result = await CoverageService.BackfillProductAsync(slug, c!.Id, db, request?.Capabilities);
            if (result is { Ok: true } ok && ok.Count > 0)
                await audit.RecordAsync(db, http, ValvoriaEvent.CoverageChanged, $"capabilities:{ok.Count} backfilled on {slug}");
            return result.ToResult();
        });

        // Reconciles fallback coverage with a grace of 72 hours unless one is given; dryRun
        // defaults to false.
        app.MapPost("/admin/products/{slug}/coverage/reconcile-fallback", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, int? graceHours, bool? dryRun) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (await DbYield(() => PlanCatalog.GuardCoverageEntitled(c!, slug)) is { } coverageGuard) return coverageGuard;
            var result = await CoverageService.ReconcileFallbackAsync(slug, c!.Id, db, graceHours ?? 72, dryRun: dryRun ?? false);
            if (result is { Ok: true } ok)
                await audit.RecordAsync(db, http, ValvoriaEvent.CoverageChanged, $"reconcile fallback:{ok.Reconciled} licences");
            return result.ToResult();
        });

        // Removes a tier by name from the product's JSON array, refusing the trial tier. Removing
        // a name that is not present still saves and audits.
        app.MapDelete("/admin/products/{slug}/tiers/{name}", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, string name) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (string.Equals(name, BuiltInPlanCatalog.TrialTier, StringComparison.OrdinalIgnoreCase))
                return ErrorResponse.Result(ErrorMessages.TrialTierNotRemovable);
            var prod = await db.Products.FirstOrDefaultAsync(p => p.TenantId == c!.Id && p.Slug == slug);
            if (prod == null) return ErrorResponse.Result(ErrorMessages.UnknownProduct404);
            var tiers = string.IsNullOrWhiteSpace(prod.Tiers) ? new List<System.Text.Json.JsonElement>() : prod.Tiers.TrimStart().StartsWith('[') ? System.Text.Json.JsonSerializer.Deserialize<List<System.Text.Json.JsonElement>>(prod.Tiers) ?? new List<System.Text.Json.JsonElement>() : new List<System.Text.Json.JsonElement>();
            tiers = tiers.Where(t => t.GetProperty("name").GetString() != name).ToList();
            prod.Tiers = System.Text.Json.JsonSerializer.Serialize(tiers);
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"tier removed: {slug}/{name}");
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.TierRemoved), tiers = GetTiers(prod) });
        });

        // Tiers -----------------------------------------------------------

        app.MapPost("/admin/tiers", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, UpsertTierRequest request) =>
        {
            // Tenant-wide tiers with the trial name reserved. A missing tier is created, then each
            // non-null field is applied. Node-limited names are intersected with the tier's
            // entitlements as they stand after this request.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (string.Equals(request.Name, BuiltInPlanCatalog.TrialTier, StringComparison.OrdinalIgnoreCase))
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ErrorMessages.TrialTierReserved));
            var t = await db.Tiers.FirstOrDefaultAsync(x => x.TenantId == c!.Id && x.Name == request.Name);
            if (t == null) { t = new Tier { TenantId = c!.Id, Name = request.Name }; db.Tiers.Add(t); }
            if (request.Seats != null) t.Seats = request.Seats.Value;
            if (request.DurationDays != null) t.DurationDays = request.DurationDays.Value;
            if (request.Entitlements != null) t.Entitlements = EntitlementCatalog.Canonicalize(request.Entitlements!);
            if (request.NodeLimited != null) t.NodeLimited = request.NodeLimited.Value;
            if (request.Features != null) t.Features = ProductFeatureCatalog.Canonicalize(request.Features!);
            if (request.NodeLimitedEntitlements != null) t.NodeLimitedEntitlements = EntitlementCatalog.IntersectWith(request.NodeLimitedEntitlements!, t.Entitlements);
            if (request.Plan != null) t.Plan = request.Plan;
            if (request.TrialMaxDevices != null) t.TrialMaxDevices = request.TrialMaxDevices;
            if (request.TrialDays != null) t.TrialDays = request.TrialDays;
            if (request.MaxCreditBlockAmount != null) t.MaxCreditBlockAmount = request.MaxCreditBlockAmount;
            // LicenseLimit fills Plan only when Plan is still null after this request.
            if (t.Plan == null && request.LicenseLimit != null) t.Plan = request.LicenseLimit;
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"tier: {request.Name}");
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.TierSaved) });
        });

        // Lists tenant tiers ordered by name, up to MaxExportRows.
        app.MapGet("/admin/tiers", async (HttpContext http, TeamService team, ValvoriaDbContext db) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var tiers = await db.Tiers.Where(t => t.TenantId == c!.Id).OrderBy(t => t.Name).Take(PlanLimits.MaxExportRows).Select(t => new { name = t.Name, seats = t.Seats, days = t.DurationDays, entitlements = t.Entitlements, features = t.Features, nodeLimited = t.NodeLimited, nodeLimitedEntitlements = t.NodeLimitedEntitlements, plan = t.Plan, trialMaxDevices = t.TrialMaxDevices, trialDays = t.TrialDays, maxCreditBlockAmount = t.MaxCreditBlockAmount }).ToListAsync();
            return Microsoft.AspNetCore.Http.Results.Ok(new { tiers });
        });

        // Deletes tenant tiers by exact name with a set-based delete, and the deleted count picks
        // the note. The audit entry is written even when nothing was removed.
        app.MapDelete("/admin/tiers/{name}", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string name) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (string.Equals(name, BuiltInPlanCatalog.TrialTier, StringComparison.OrdinalIgnoreCase))
                return ErrorResponse.Result(ErrorMessages.TrialTierNotRemovable);
            var removed = await db.Tiers.Where(t => t.TenantId == c!.Id && t.Name == name).ExecuteDeleteAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"tier removed: {name}");
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = false, removed, note = removed > 0 ? ErrorMessages.TierRemoved : ErrorMessages.TierNotFound });
        });

        // Resellers -------------------------------------------------------

        app.MapPost("/admin/resellers", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, CreateResellerRequest request, ResellerService resellers) =>
        {
            // Creates a reseller key. An error beginning with 'You already', after leading
            // whitespace is trimmed, is replaced by the quota message. The response returns the
            // API key.
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var (rk, err) = await resellers.CreateKeyOnlyAsync(c!, request.Name!);
            if (err != null)
                return err.TrimStart().StartsWith("You already", StringComparison.Ordinal) ? ErrorResponse.Result(ErrorMessages.ResellerQuotaReached) : ErrorResponse.Result(err);
            await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"reseller: {rk!.Name}");
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.ResellerCreated), id = rk!.Id.ToString(), key = rk.ApiKey, name = rk.Name, createdAt = rk.CreatedAt });
        });

        app.MapGet("/admin/resellers", async (HttpContext http, TeamService team, ValvoriaDbContext db, ResellerService resellers) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var rs = await resellers.ListAsync(c!.Id);
            return Microsoft.AspNetCore.Http.Results.Ok(new { resellers = rs });
        });

        // Updates a reseller. An allowed-slug list, if given, must be non-empty and contain no
        // blank entries.
        app.MapPost("/admin/resellers/{id}", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id, UpdateResellerRequest request, ResellerService resellers) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var resId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.ResellerNotFound });
            if (request.AllowedProductSlugs != null && (request.AllowedProductSlugs.Count == 0 || request.AllowedProductSlugs.Any(s => string.IsNullOrWhiteSpace(s))))
                return ErrorResponse.Result(ErrorMessages.AllowedProductSlugInvalid);
            var result = await resellers.UpdateAsync(c!.Id, resId, request.MaxLicenses, request.Notes, request.MaxCreditGrant, request.AllowedProductSlugs);
            if (result.Error == null)
                await audit.RecordAsync(db, http, ValvoriaEvent.SettingsChanged, $"reseller updated: {id}");
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // Adds a team member. Email, name and role are normalised, and null from any of them is a
        // validation error.
        app.MapPost("/admin/team", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, NotificationService notification, CreateMemberRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (BulkAdminService.NormalizeEmail(request.Email) is not { } email)
                return ErrorResponse.Result(ErrorMessages.TeamMemberEmailInvalid);
            if (BulkAdminService.NormalizeName(request.Name) is not { } name)
                return ErrorResponse.Result(ErrorMessages.TeamMemberNameRequired);
            if (BulkAdminService.NormalizeRole(request.Role) == null)
                return ErrorResponse.Result(ErrorMessages.TeamMemberRoleInvalid);

            // A plan with MaxTeamMembers caps active members, so with a cap of 5 and 5 active
            // members the sixth is refused. No plan, or no cap, means no limit here.
            var plan = PlanCatalog.Find(c!.PlanKey);
            int? max = plan?.MaxTeamMembers;
            if (max != null && await team.CountActiveAsync(db, c!.Id) >= max)
                return ErrorResponse.Result(ErrorMessages.TeamMemberLimitReached);

            db.TeamMembers.Add(new TeamMember { TenantId = c!.Id, Email = email, Name = name, Role = BulkAdminService.NormalizeRole(request.Role)! });
            // A unique-index violation on save is reported as a duplicate email with 409.
            try
            {
                await db.SaveChangesAsync();
            }
            catch (Exception ex) when (UsageQueries.IsUniqueViolation(ex))
            {
                return ErrorResponse.Result(ErrorMessages.TeamMemberEmailDuplicate, 409);
            }
            await audit.RecordAsync(db, http, ValvoriaEvent.TeamMemberAdded, BulkAdminService.NormalizeRole(request.Role)!);

            // With SendInvite, an approval link valid for 7 × 24 × 60 = 10080 minutes is built
            // from the public URL and the portal secret.
            var approveLink = request.SendInvite
                ? PortalLinks.ApproveLink(email, valvoriaPublicUrl, valvoriaPortalSecret, expiryMinutes: 7 * 24 * 60)
                : null;
            bool invited = false;
            if (approveLink != null)
            {
                // The sender name is blank for an unnamed or 'Default' tenant, which leaves the
                // brand name in effect.
                var fromName = string.IsNullOrWhiteSpace(c.Name) || c.Name == "Default" ? "" : c.Name; // empty → brand display name applies
                invited = await notification.SendGuardedAsync(ValvoriaEvent.TeamInviteApproval, email, name, $"{valvoriaPublicUrl.TrimEnd('/')}/admin.html#/team", fromName, null, brand.Name);
            }

            // approvalLink is returned only when an invite was requested but not sent.
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.TeamMemberAdded), email, name, role = BulkAdminService.NormalizeRole(request.Role), invited, approvalLink = request.SendInvite && !invited ? approveLink : null });
        });

        // Members not marked removed, active or not, ordered by email. Password hashes are
        // reported only as the hasPassword flag.
        app.MapGet("/admin/team", async (HttpContext http, TeamService team, ValvoriaDbContext db) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            var members = await db.TeamMembers.Where(m => m.TenantId == c!.Id && m.RemovedAt == null).OrderBy(m => m.Email).Take(PlanLimits.MaxExportRows).ToListAsync();
            return Microsoft.AspNetCore.Http.Results.Ok(new { members = members.Select(m => new { email = m.Email, name = m.Name, role = m.Role, active = m.Active, mfaEnabled = m.MfaEnabled, hasPassword = m.PasswordHash != null, addedAt = m.AddedAt }).ToList() });
        });

        // Updates role and active flag through TeamService and audits on success.
        app.MapPost("/admin/team/{id}", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id, UpdateMemberRequest request) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var memberId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.TeamMemberNotFound });

            var result = await team.UpdateMemberAsync(c!.Id, memberId, request.Role, request.Active);
            if (result.Error == null)
                await audit.RecordAsync(db, http, ValvoriaEvent.TeamMemberUpdated, $"team member updated: {id}");
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // Removing a member passes the caller's identity name to DeleteMemberAsync.
        app.MapDelete("/admin/team/{id}", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var memberId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.TeamMemberNotFound });

            var result = await DbYield(() => team.DeleteMemberAsync(c!.Id, memberId, http.User.Identity?.Name));
            if (result.Error == null)
                await audit.RecordAsync(db, http, ValvoriaEvent.TeamMemberRemoved, $"team member removed: {id}");
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // MFA reset turns MFA off and clears the TOTP secret and backup codes together.
        app.MapPost("/admin/team/{id}/reset-mfa", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var memberId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.TeamMemberNotFound });

            var m = await DbYield(() => db.TeamMembers.FirstOrDefaultAsync(x => x.TenantId == c!.Id && x.Id == memberId));
            if (m == null) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.NotFound });
            m.MfaEnabled = false;
            m.TotpSecret = null;
            m.BackupCodes = null;
            await db.SaveChangesAsync();
            await audit.RecordAsync(db, http, ValvoriaEvent.TeamMemberUpdated, $"MFA reset: {id}");
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.TeamMemberMfaReset) });
        });

        // Sets a member's password through TeamService and audits on success.
        app.MapPost("/admin/team/{id}/set-password", async (HttpContext http, TeamService team, AuditService audit, ValvoriaDbContext db, string id, SetPasswordRequest request, AuthService authSvc) =>
        {
            var (c, error) = await AdminAuth(http, team, db);
            if (error != null) return error;
            if (!Guid.TryParse(id, out var memberId)) return Microsoft.AspNetCore.Http.Results.Ok(new Valvoria.ValvoriaResult { Error = ErrorMessages.TeamMemberNotFound });

            var result = await DbYield(() => team.SetPasswordAsync(c!.Id, memberId, request.NewPassword));
            if (result.Error == null)
                await audit.RecordAsync(db, http, ValvoriaEvent.TeamMemberUpdated, $"password reset: {id}");
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        });

        // Advertises the enabled sign-in methods from the Supabase, SSO and OAuth options gathered
        // at startup.
        app.MapGet("/auth/methods", () => Microsoft.AspNetCore.Http.Results.Ok(AuthService.EnabledMethods(supabaseAuth, sso, oauth)));

        // Password login under the 'auth' policy; a null login or password becomes empty.
        app.MapPost("/auth/login", async (HttpContext http, ValvoriaDbContext db, LoginRequest request, AuthService authSvc) =>
        {
            var (session, error) = await DbYield(() => authSvc.LoginAsync(request.Login ?? "", request.Password ?? "", GetClientIp(http)));
            return error != null ? ErrorResponse.Result(error) : Microsoft.AspNetCore.Http.Results.Ok(session!.ToResponse());
        }).RequireRateLimiting("auth");

        // Completes an MFA challenge; a missing ticket is a 400 before the service is called.
        app.MapPost("/auth/mfa", async (HttpContext http, ValvoriaDbContext db, MfaRequest request, AuthService authSvc) =>
        {
            if (string.IsNullOrEmpty(request.Ticket))
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ErrorMessages.MfaTicketRequired));
            var (session, error) = await authSvc.CompleteMfaAsync(request.Ticket!, request.Code ?? "", GetClientIp(http));
            return error != null ? ErrorResponse.Result(error) : Microsoft.AspNetCore.Http.Results.Ok(session!.ToResponse());
        }).RequireRateLimiting("auth");

        // Exchanges a Supabase access token for a session.
        app.MapPost("/auth/sso", async (HttpContext http, ValvoriaDbContext db, SsoRequest request, AuthService authSvc) =>
        {
            var (session, error) = await DbYield(() => authSvc.CompleteSupabaseAsync(request.AccessToken, GetClientIp(http)));
            return error != null ? ErrorResponse.Result(error) : Microsoft.AspNetCore.Http.Results.Ok(session!.ToResponse());
        }).RequireRateLimiting("auth");

        // Exchanges a Supabase session. A tenant with status suspended or terminated gets 403. The
        // member is replaced by TeamService's public view, and expiry defaults to 24 hours from
        // now.
        app.MapPost("/auth/session", async (HttpContext http, ValvoriaDbContext db, SupabaseSessionRequest request, AuthService authSvc, TeamService team) =>
        {
            var (session, error) = await DbYield(() => authSvc.CompleteSupabaseAsync(request.SupabaseSession, GetClientIp(http)));
            if (error != null) return ErrorResponse.Result(error);

            // Block suspended tenants from obtaining new sessions
            var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == session!.TenantId);
            if (tenant != null && (tenant.Status == "suspended" || tenant.Status == "terminated"))
                return ErrorResponse.Result("This organisation is suspended. Contact support.", 403);

            var safe = await team.PublicSessionAsync(db, session!.Member);
            var outcome = new Valvoria.IssuingService.Services.AuthResult(new Valvoria.IssuingService.Services.AuthSession { Member = safe, TenantId = session.TenantId, ExpiresAt = session.ExpiresAt ?? DateTime.UtcNow.AddHours(24) });
            return Microsoft.AspNetCore.Http.Results.Ok(outcome.ToResponse());
        }).RequireRateLimiting("auth");

        // Returns the current member for the request.
        app.MapGet("/auth/me", async (HttpContext http, ValvoriaDbContext db, AuthService authSvc) =>
        {
            var (me, error) = await DbYield(() => authSvc.CurrentAsync(http));
            return error != null ? ErrorResponse.Result(error) : Microsoft.AspNetCore.Http.Results.Ok(new { member = me });
        }).RequireRateLimiting("auth");

        // Starts OAuth. An unknown provider gets an error; otherwise a state value is created and
        // the user is redirected to the provider with the callback URL.
        app.MapGet("/auth/oauth/{provider}", (HttpContext http, string provider) =>
        {
            var p = OAuthHelpers.FindProvider(oauth, provider);
            if (p == null)
                return ErrorResponse.Result(ErrorMessages.OAuthProviderNotConfigured);
            var state = OAuthHelpers.CreateState();
            var callback = $"{OAuthHelpers.BaseUrl(http, oauthBase)}/auth/oauth/{provider}/callback";
            var url = OAuthHelpers.AuthorizationUrl(p, state, callback, provider);
            return Microsoft.AspNetCore.Http.Results.Redirect(url);
        });

        // OAuth callback. It checks, in order, the provider, a provider error, the state and the
        // code, and every failure redirects to the root with an escaped sso_error.
        app.MapGet("/auth/oauth/{provider}/callback", async (HttpContext http, ValvoriaDbContext db, TeamService team, AuthService authSvc, string provider, string? code, string? state, string? error) =>
        {
            var p = OAuthHelpers.FindProvider(oauth, provider);
            if (p == null)
                return Microsoft.AspNetCore.Http.Results.Redirect($"/?sso_error={Uri.EscapeDataString("OAuth provider not configured.")}");
            if (!string.IsNullOrEmpty(error))
                return Microsoft.AspNetCore.Http.Results.Redirect($"/?sso_error={Uri.EscapeDataString(error)}");
            if (!OAuthHelpers.ValidState(state))
                return Microsoft.AspNetCore.Http.Results.Redirect("/?sso_error=Invalid%20OAuth%20state.");
            if (string.IsNullOrWhiteSpace(code))
                return Microsoft.AspNetCore.Http.Results.Redirect("/?sso_error=Missing%20authorization%20code.");

            var callback = $"{OAuthHelpers.BaseUrl(http, oauthBase)}/auth/oauth/{provider}/callback";
            var (profile, profileError) = await OAuthHelpers.ExchangeCodeAsync(p, code, callback, provider);
            if (profileError != null)
                return Microsoft.AspNetCore.Http.Results.Redirect($"/?sso_error={Uri.EscapeDataString(profileError)}");

            // Resolve the tenant, minting a fresh one if none.
            var (tenant, tenantError) = await DbYield(() => OAuthOnboarding.ResolveTenantAsync(profile!, db, selfSignupPlan));
            if (tenantError != null)
                return Microsoft.AspNetCore.Http.Results.Redirect(OAuthOnboarding.SsoError(tenantError));

            var settings = await tenant!.ResolveSettingsAsync(db);
            var member = await team.UpsertSsoMemberAsync(db, tenant.Id, profile!.Email, OAuthOnboarding.InitialRole(settings), profile.Name);
            if (member == null)
                return Microsoft.AspNetCore.Http.Results.Redirect("/?sso_error=Unable%20to%20sign%20in.");
            await team.StampSsoAsync(db, member.Id);

            var (session, sessionError) = await DbYield(() => authSvc.CompleteSsoProfileAsync(member, tenant.Id, GetClientIp(http)));
            if (sessionError != null)
            {
                var msg = sessionError.Error ?? "Login failed";
                return Microsoft.AspNetCore.Http.Results.Redirect($"/?sso_error={Uri.EscapeDataString(msg)}");
            }

            // The session token, tenant and expiry in Unix seconds are passed back in the query
            // string of the redirect to the root.
            var redirect = $"/?sso_token={Uri.EscapeDataString(session!.Token)}&tenant={Uri.EscapeDataString(session.TenantId)}";
            if (session.Expires != null)
                redirect += $"&expires={Uri.EscapeDataString(((DateTimeOffset)session.Expires).ToUnixTimeSeconds().ToString())}";
            return Microsoft.AspNetCore.Http.Results.Redirect(redirect);
        });

        // Creates a tenant under the platform token. The slug is lowercased and trimmed, must be 1
        // to 64 characters of a-z, 0-9, '-' or '_', and may not equal any existing slug or id.
        app.MapPost("/platform/tenants", async (HttpContext http, ValvoriaDbContext db, TeamService team, CreateTenantRequest request) =>
        {
            if (!DashboardAccess.PlatformOk(http, valvoriaPlatformToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
            var slug = (request.Slug ?? "").ToLowerInvariant().Trim();
            if (slug.Length == 0 || slug.Length > 64)
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From("Slug must be 1–64 characters."));
            if (!slug.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ErrorMessages.SlugInvalid));
            if (await db.Tenants.AnyAsync(t => t.Slug == slug || t.Id == slug))
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From("A tenant with that slug already exists."));
            var name = (request.Name ?? "").Trim();
            if (name.Length == 0 || name.Length > 200)
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From("Name is required (1–200 characters)."));
            var t = new Tenant { Name = name, Slug = slug };
            // Any environment other than 'sandbox' sets 'live'; 'sandbox' leaves the entity's
            // default value.
            if (request.Environment != "sandbox") t.Environment = "live";
            if (!string.IsNullOrWhiteSpace(request.MarketingEmail)) t.MarketingEmail = request.MarketingEmail.Trim();
            if (!string.IsNullOrWhiteSpace(request.MarketingPhone)) t.MarketingPhone = request.MarketingPhone.Trim();
            db.Tenants.Add(t);
            // The tenant is saved before the admin member is created, so an admin creation error
            // returns 400 with the tenant already stored.
            await db.SaveChangesAsync();
            // The customer's initial admin.
            TeamMember? admin = null;
            if (!string.IsNullOrWhiteSpace(request.AdminEmail))
            {
                var created = await team.CreateMemberAsync(db, t.Id, request.AdminEmail, request.AdminName, Role.ValvoriaAdmin);
                if (created.Error != null)
                    return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(created.Error));
                admin = created.Member;
            }
            var outcome = PlatformTenantResult(t, admin);
            // The success message falls back to fixed text when PlatformTenantResult reports no
            // error; tenant and first-login details come from that result.
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(outcome.Error ?? "Customer (tenant) created.", new PlanMigrationSummary()), tenant = outcome.Tenant, firstLogin = outcome.FirstLogin });
        });

        // Lists tenants newest first, up to MaxExportRows.
        app.MapGet("/platform/tenants", async (HttpContext http, ValvoriaDbContext db, string? status) =>
        {
            if (!DashboardAccess.PlatformOk(http, valvoriaPlatformToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
            var tenants = new List<object>();
            foreach (var t in await db.Tenants.OrderByDescending(x => x.CreatedAt).Take(PlanLimits.MaxExportRows).ToListAsync())
                tenants.Add(new
                {
                    id = t.Id,
                    name = t.Name,
                    slug = t.Slug,
                    environment = t.Environment,
                    location = t.Location,
                    status = t.Status,
                    marketingEmail = t.MarketingEmail,
                    marketingPhone = t.MarketingPhone,
                    createdAt = t.CreatedAt,
                    lastActiveAt = t.LastActiveAt,
                });
            // count is the number of rows returned, so it never exceeds MaxExportRows.
            return Microsoft.AspNetCore.Http.Results.Ok(new { count = tenants.Count, tenants });
        });

        // Patch-style tenant update by id or slug. Environment accepts only 'live' or 'sandbox'
        // and ignores other values. Status must be one of Customer.Statuses.
        app.MapPost("/platform/tenants/{id}", async (HttpContext http, ValvoriaDbContext db, string id, UpdateTenantRequest request) =>
        {
            if (!DashboardAccess.PlatformOk(http, valvoriaPlatformToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
            var t = await db.Tenants.FirstOrDefaultAsync(x => x.Id == id || x.Slug == id);
            if (t == null) return Microsoft.AspNetCore.Http.Results.NotFound();
            if (request.MarketingEmail != null) t.MarketingEmail = request.MarketingEmail;
            if (request.MarketingPhone != null) t.MarketingPhone = request.MarketingPhone;
            if (request.Environment != null && (request.Environment == "live" || request.Environment == "sandbox")) t.Environment = request.Environment;
            if (!string.IsNullOrWhiteSpace(request.Status))
            {
                if (!Customer.Statuses.Contains(request.Status))
                    return ErrorResponse.Result(ErrorMessages.CustomerStatusInvalid);
                t.Status = request.Status;
            }
            if (request.Location != null) t.Location = request.Location;
            // A plan change needs an existing public plan and refuses the trial plan with 409. It
            // then goes through ApplyInternalPlanChangeAsync, whose error returns before anything
            // is saved.
            if (request.PlanKey != null)
            {
                var plan = await db.Plans.FirstOrDefaultAsync(p => p.Key == request.PlanKey);
                if (plan == null || !plan.IsPublic) return ErrorResponse.Result(ErrorMessages.InvalidPlan);
                if (LicenseService.IsTrialPlanKey(plan.Key))
                    return ErrorResponse.Result(LicenseService.TrialHttpActivationMessage, 409);
                var (_, outcome) = await PlanMigrationService.ApplyInternalPlanChangeAsync(t, plan, db);
                if (outcome.Error != null)
                    return ErrorResponse.Result(outcome.Error, 400);
            }
            await db.SaveChangesAsync();
            // The response reflects the tenant after save, including its current plan key.
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.TenantUpdateSaved), tenant = new { id = t.Id, name = t.Name, slug = t.Slug, environment = t.Environment, status = t.Status, plan = t.PlanKey, signupSource = t.SignupSource, location = t.Location, marketingEmail = t.MarketingEmail, marketingPhone = t.MarketingPhone } });
        });

        // Public plan catalog; no token is required.
        app.MapGet("/plans", async (HttpContext http, ValvoriaDbContext db) => Microsoft.AspNetCore.Http.Results.Ok(await BuiltInPlanCatalog.PublicPlansAsync(db)));

        app.MapGet("/platform/plans", async (HttpContext http, ValvoriaDbContext db) =>
        {
            if (!DashboardAccess.PlatformOk(http, valvoriaPlatformToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
            // Platform plan listing ordered by SortOrder.
            var rows = await db.Plans.Where(p => !p.IsPublic || p.Key != BuiltInPlanCatalog.TrialPlanKey).OrderBy(p => p.SortOrder).ToListAsync();
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                plans = rows.Select(p => new
                {
                    key = p.Key,
                    name = p.Name,
                    highlight = p.Highlight,
                    priceMonthly = p.PriceMonthly,
                    priceAnnual = p.PriceAnnual,
                    limitLabel = p.LimitLabel,
                    maxActiveDevices = p.MaxActiveDevices,
                    maxProducts = p.MaxProducts,
                    maxLicenses = p.MaxLicenses,
                    maxDevicesPerLicense = p.MaxDevicesPerLicense,
                    maxTeamMembers = p.MaxTeamMembers,
                    maxResellers = p.MaxResellers,
                    maxResellerGrants = p.MaxResellerGrants,
                    coreTypesOnly = p.CoreTypesOnly,
                    eventWebhooks = p.EventWebhooksEnabled,
                    sso = p.Sso,
                    sla = p.Sla,
                    whiteLabel = p.WhiteLabel,
                    usageHistoryRetentionDays = p.UsageHistoryRetentionDays,
                    maxCreditBlockAmount = p.MaxCreditBlockAmount,
                    tagline = p.Tagline,
                    isPublic = p.IsPublic,
                    selfServe = p.SelfServe,
                    sortOrder = p.SortOrder,
                    features = Plan.FeatureList(p.FeaturesJson),
                    lsVariantMonthly = p.LsVariantMonthly,
                    lsVariantAnnual = p.LsVariantAnnual,
                }),
            });
        });

        // Creates or patches a plan. An unknown key is normalised to lowercase and must be 1 to 64
        // letters, digits, '-' or '_'. For several caps, 0 clears the value to null, so
        // MaxTeamMembers = 0 stores null.
        app.MapPost("/platform/plans/{key}", async (HttpContext http, ValvoriaDbContext db, string key, UpsertPlanRequest request) =>
        {
            if (!DashboardAccess.PlatformOk(http, valvoriaPlatformToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
            var plan = await db.Plans.FirstOrDefaultAsync(p => p.Key == key);
            if (plan == null)
            {
                var normalized = (key ?? "").Trim().ToLowerInvariant();
                if (normalized.Length == 0 || normalized.Length > 64 || !normalized.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'))
                    return ErrorResponse.Result(ErrorMessages.InvalidPlanKey);
                plan = new Plan { Key = normalized };
                db.Plans.Add(plan);
            }
            if (request.Name != null) plan.Name = request.Name;
            if (request.Highlight != null) plan.Highlight = request.Highlight.Value;
            if (request.PriceMonthly != null) plan.PriceMonthly = request.PriceMonthly;
            if (request.PriceAnnual != null) plan.PriceAnnual = request.PriceAnnual;
            if (request.LimitLabel != null) plan.LimitLabel = request.LimitLabel;
            if (request.MaxActiveDevices != null) plan.MaxActiveDevices = request.MaxActiveDevices.Value;
            if (request.MaxProducts != null) plan.MaxProducts = request.MaxProducts.Value;
            if (request.MaxLicenses != null) plan.MaxLicenses = request.MaxLicenses.Value;
            if (request.MaxDevicesPerLicense != null) plan.MaxDevicesPerLicense = request.MaxDevicesPerLicense == 0 ? null : request.MaxDevicesPerLicense.Value;
            if (request.MaxTeamMembers != null) plan.MaxTeamMembers = request.MaxTeamMembers == 0 ? null : request.MaxTeamMembers.Value;
            if (request.MaxResellers != null) plan.MaxResellers = request.MaxResellers == 0 ? null : request.MaxResellers.Value;
            if (request.MaxResellerGrants != null) plan.MaxResellerGrants = request.MaxResellerGrants == 0 ? null : request.MaxResellerGrants.Value;
            if (request.CoreTypesOnly != null) plan.CoreTypesOnly = request.CoreTypesOnly.Value;
            if (request.EventWebhooksEnabled != null) plan.EventWebhooksEnabled = request.EventWebhooksEnabled.Value;
            if (request.Sso != null) plan.Sso = request.Sso.Value;
            if (request.Sla != null) plan.Sla = request.Sla.Value;
            if (request.WhiteLabel != null) plan.WhiteLabel = request.WhiteLabel.Value;
            if (request.UsageHistoryRetentionDays != null) plan.UsageHistoryRetentionDays = request.UsageHistoryRetentionDays == 0 ? null : request.UsageHistoryRetentionDays.Value;
            if (request.MaxCreditBlockAmount != null) plan.MaxCreditBlockAmount = request.MaxCreditBlockAmount;
            if (request.CreditBlockSyncIntervalHours != null) plan.CreditBlockSyncIntervalHours = request.CreditBlockSyncIntervalHours;
            if (request.Tagline != null) plan.Tagline = request.Tagline;
            if (request.Features != null) plan.FeaturesJson = Plan.Features(request.Features!);
            if (request.IsPublic != null) plan.IsPublic = request.IsPublic.Value;
            if (request.SelfServe != null) plan.SelfServe = request.SelfServe.Value;
            if (request.SortOrder != null) plan.SortOrder = request.SortOrder.Value;
            if (request.LsVariantMonthly != null) plan.LsVariantMonthly = request.LsVariantMonthly;
            if (request.LsVariantAnnual != null) plan.LsVariantAnnual = request.LsVariantAnnual;
            await db.SaveChangesAsync();
            // The response echoes the key as given in the route, not the normalised one.
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.PlanSaved), plan = key });
        });

        // Issues a self-hosted license for a tenant under the platform token. Terminated tenants
        // are refused, and the product and any requested release must exist.
        app.MapPost("/platform/self-licenses", async (HttpContext http, ValvoriaDbContext db, IssueSelfLicenseRequest request) =>
        {
            if (!DashboardAccess.PlatformOk(http, valvoriaPlatformToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
            var credits = http.RequestServices.GetRequiredService<CreditService>();
            var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == request.TenantId || t.Slug == request.TenantId);
            if (tenant == null) return Microsoft.AspNetCore.Http.Results.NotFound();
            if (tenant.Status == "terminated")
                return ErrorResponse.Result(ErrorMessages.CustomerTerminated);
            var product = await db.Products.FirstOrDefaultAsync(p => p.TenantId == tenant.Id && p.Slug == request.ProductSlug);
            if (product == null) return ErrorResponse.Result(ErrorMessages.UnknownProduct);
            if (!string.IsNullOrWhiteSpace(request.ProductVersion) && !await db.Releases.AnyAsync(r => r.TenantId == tenant.Id && r.ProductId == product.Id && r.Version == request.ProductVersion!.Trim()))
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(ErrorMessages.UnknownProductVersion));
            // Refused when the tenant has a platform plan guard row, is not on enterprise, and
            // already owns a product.
            if (await db.PlatformPlanGuards.AnyAsync(g => g.TenantId == tenant.Id) && !string.Equals(tenant.PlanKey, "enterprise", StringComparison.OrdinalIgnoreCase) && await db.Products.CountAsync(p => p.TenantId == tenant.Id) >= 1)
                return ErrorResponse.Result(ErrorMessages.OperatorCreditsPlatformWriteBlocked);
            var tierClaims = LicenseService.TierForProduct(product, request.Tier ?? "");
            // Entitlements and features fall back from request to tier to product defaults and are
            // canonicalised. They are then checked against the product ceiling and the wholesale
            // subset.
            var entitlements = EntitlementCatalog.Canonicalize(!string.IsNullOrWhiteSpace(request.Entitlements) ? request.Entitlements : (!string.IsNullOrWhiteSpace(tierClaims?.Entitlements) ? tierClaims.Entitlements : product.Entitlements));
            var features = ProductFeatureCatalog.Canonicalize(!string.IsNullOrWhiteSpace(request.Features) ? request.Features : (!string.IsNullOrWhiteSpace(tierClaims?.Features) ? tierClaims.Features : product.Features));
            LicenseService.GuardProductEntitlementCeiling(tenant, product, "selfStarter", entitlements, true);
            if (credits.TryValidateWholesaleEntitlementSubset(entitlements, out var wholesaleEntitlementError) == false)
                return Microsoft.AspNetCore.Http.Results.BadRequest(ErrorResponse.From(wholesaleEntitlementError ?? ErrorMessages.WholesaleEntitlementAboveCap));
            var expiry = CreateLicenseSecurity.ParseExpiryDate(request.ExpiryDate);
            var plan = await db.Plans.FirstOrDefaultAsync(p => p.Key == tenant.PlanKey);
            // Seats default to 1. Node-limiting defaults to true when the tenant's plan exists and
            // is not core-types-only.
            var (lic, _) = ActivationService.IssueLicense(
                product,
                request.Tier ?? "",
                request.Seats ?? 1,
                expiry,
                request.Licensee,
                request.LicenseeEmail,
                entitlements,
                true,
                null,
                request.NodeLimited ?? (plan != null && !plan.CoreTypesOnly),
                features,
                LicenseService.ResolveNodeLimitedEntitlements(plan, product, request.NodeLimitedEntitlements ?? (!string.IsNullOrWhiteSpace(tierClaims?.NodeLimitedEntitlements) ? tierClaims.NodeLimitedEntitlements : product.NodeLimitedEntitlements)),
                nodeLimitedEntitlementIds: request.NodeLimitedEntitlementIds ?? tierClaims?.NodeLimitedEntitlementIds,
                productVersion: request.ProductVersion);
            // The license is marked non-trial and assigned to the tenant before saving.
            lic.IsTrial = false;
            lic.TenantId = tenant.Id;
            db.Licenses.Add(lic);
            product.LicensesIssued += 1;
            try
            {
                var updated = await db.SsoClaimQuotas.Where(s => s.TenantId == tenant.Id && s.ProductId == product.Id && s.SourceLicenseId == null).ExecuteDeleteAsync();
                if (updated > 0) await db.SaveChangesAsync();
                else await db.SaveChangesAsync();
            }
            catch
            {
                db.ChangeTracker.Clear();
                db.Licenses.Add(lic);
                product.LicensesIssued += 1;
                await db.SaveChangesAsync();
            }
            // The credit block is created without the maximum amount cap.
            await credits.CreateBlockAsync(tenant, lic.Id, entitlements, license: lic, enforceMaxCreditBlockAmount: false);
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                success = MigrationService.Success(ErrorMessages.SelfLicenseIssued),
                licenseKey = lic.Key,
                tier = lic.Tier,
                seats = lic.Seats,
                expiryDate = lic.ExpiryDate?.ToString("yyyy-MM-dd"),
                licensee = lic.Licensee,
                product = product.Slug,
                nodeLimited = lic.NodeLimited,
                features = lic.Features.Split(',', StringSplitOptions.RemoveEmptyEntries),
                entitlements = lic.Entitlements.Split(',', StringSplitOptions.RemoveEmptyEntries),
                nodeLimitedEntitlements = lic.NodeLimitedEntitlements.Split(',', StringSplitOptions.RemoveEmptyEntries),
            });
        });

        // Pages self-hosted licenses 50 at a time, with page clamped to at least 1, so page 3
        // skips 100 rows. Tenant names for the page are fetched in one query.
        app.MapGet("/platform/self-licenses", async (HttpContext http, ValvoriaDbContext db, int? page) =>
        {
            if (!DashboardAccess.PlatformOk(http, valvoriaPlatformToken)) return Microsoft.AspNetCore.Http.Results.Unauthorized();
            const int size = 50;
            var total = await db.Licenses.Where(l => l.IsSelfHosted).CountAsync();
            var p = Math.Max(1, page ?? 1);
            var skip = (p - 1) * size;
            var rows = await db.Licenses.Include(l => l.Product).Include(l => l.CreditBlocks).Where(l => l.IsSelfHosted).OrderByDescending(l => l.IssuedAt).Skip(skip).Take(size).ToListAsync();
            var tenantIds = rows.Select(l => l.TenantId).Where(t => t != null).Distinct().ToList();
            var tenants = await db.Tenants.Where(t => tenantIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id);
            var list = rows.Select(l =>
            {
                // Each row takes its classification from AdminPlanView, the initial amount and
                // expiry of the first active credit block, and the count of active blocks.
                var class_ = AdminPlanView.For(l, operatorMode);
                var block = l.CreditBlocks.FirstOrDefault(b => b.Status == "active");
                long? initialPooled = null;
                DateTime? renewalHorizon = null;
                if (block != null)
                {
                    initialPooled = block.InitialAmount;
                    renewalHorizon = block.ExpiresAt;
                }
                return new
                {
                    key = l.Key,
                    company = tenants.GetValueOrDefault(l.TenantId!)?.Name ?? "",
                    product = l.Product.Name,
                    tier = l.Tier,
                    holder = l.Licensee,
                    email = l.LicenseeEmail,
                    seats = l.Seats,
                    expiresAt = l.ExpiryDate?.ToString("yyyy-MM-dd"),
                    revoked = l.RevokedAt != null,
                    licenseClass = class_.FulfillmentClass,
                    planBucket = class_.PlanBucket,
                    scope = class_.Scope,
                    lifecycle = class_.Lifecycle,
                    entitlements = l.Entitlements.Split(',', StringSplitOptions.RemoveEmptyEntries),
                    features = l.Features.Split(',', StringSplitOptions.RemoveEmptyEntries),
                    nodeLimited = l.NodeLimited,
                    opsCreditsEnabled = true,
                    poolCount = l.CreditBlocks.Count(b => b.Status == "active"),
                    initialPooled,
                    renewalHorizon,
                };
            }).ToList();
            // operatorCredits is reported as enabled on every page.
            return Microsoft.AspNetCore.Http.Results.Ok(new { page = p, pageSize = size, total, operatorCredits = new { enabled = true }, licenses = list });
        });

        // Portal routes delegate to named handlers; only the link request is rate limited.
        app.MapPost("/portal/request-link", PortalRequestLinkAsync).RequireRateLimiting("auth");
        app.MapGet("/portal/licenses", PortalLicensesAsync);
        app.MapGet("/portal/license/{id}/key", PortalLicenseKeyAsync);
        app.MapGet("/portal/license/{id}/coverage", PortalLicenseCoverageAsync);
        app.MapGet("/portal/license/{id}/file", PortalLicenseFileAsync);
        app.MapGet("/portal/license/{id}/credits", PortalLicenseCreditsAsync);
        app.MapPost("/portal/license/{id}/free-seat", PortalFreeSeatAsync);
        app.MapGet("/portal", PortalPage);

        // Reseller routes authenticate through ResellerService.AuthenticateAsync and act on the
        // reseller's tenant.
        app.MapPost("/reseller/licenses", async (HttpContext http, ResellerIssueRequest request, ResellerService resellers) =>
        {
            var (rk, err) = await resellers.AuthenticateAsync(http);
            if (err != null) return ErrorResponse.Result(err);
            var (res, error) = await resellers.IssueAsync(rk!.TenantId, rk, request);
            if (error != null) return ErrorResponse.Result(error);
            return Microsoft.AspNetCore.Http.Results.Ok(res);
        });

        app.MapGet("/reseller/licenses", async (HttpContext http, ResellerService resellers) =>
        {
            var (rk, err) = await resellers.AuthenticateAsync(http);
            if (err != null) return ErrorResponse.Result(err);
            return Microsoft.AspNetCore.Http.Results.Ok(new { licenses = await resellers.ListAsync(rk!) });
        });

        app.MapPost("/reseller/licenses/{id}/revoke", async (HttpContext http, string id, ResellerService resellers) =>
        {
            var (rk, err) = await resellers.AuthenticateAsync(http);
            if (err != null) return ErrorResponse.Result(err);
            // A non-GUID id is answered as not found with 404, the same as a failed revoke.
            var (ok, error) = await (Guid.TryParse(id, out var resLicId) ? resellers.RevokeAsync(rk!.TenantId, resLicId, rk) : Task.FromResult((false, "License not found.")));
            if (!ok) return ErrorResponse.Result(error ?? ErrorMessages.NotFound, 404);
            return Microsoft.AspNetCore.Http.Results.Ok(new { success = MigrationService.Success(ErrorMessages.ResellerLicenseRevoked) });
        });

        // Starts the server and blocks until shutdown.
        app.Run();
    }
}
