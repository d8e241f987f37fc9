/*
 * Starts the HTTP licensing service and wires it up in one pass. It runs in this order: a guard
 * against privileged accounts, the management CLI, then settings drawn from environment variables,
 * appsettings and an instance file. It then picks one of three paths: start a bundled PostgreSQL,
 * hand off to a first-run setup host and return, or register the full service graph. For the full
 * path it builds the app and adds ordered middleware (error net, maintenance gate, headers,
 * forwarded headers, HSTS, rate limits, static files, localization, database move). Next it
 * migrates and seeds the database, stores the self-licence state in a singleton holder, and maps
 * the public, admin, platform, portal and reseller routes. Many settings go into static members
 * rather than locals, and all are assigned before app.Run starts serving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Feedback;
using Valvoria.IssuingService.Services;
using Valvoria.IssuingService.Updates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static Valvoria.IssuingService.Endpoints;

public partial class Program
{
    /// <summary>
    /// Every later step depends on the settings read near the top. The setup-wizard branch returns
    /// before any service is registered, so the web pipeline below is built only when a database is
    /// available.
    /// </summary>
    public static async Task Main(string[] args)
    {
        // Valvoria refuses to run as a privileged account (root on Unix).
        if (!OperatingSystem.IsWindows() && Environment.IsPrivilegedProcess
            && !string.Equals(Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"), "true", StringComparison.OrdinalIgnoreCase)
            && Environment.GetEnvironmentVariable("VALVORIA_ALLOW_ROOT") != "1")
        {
            Console.Error.WriteLine("Valvoria refuses to run as root. Install it with deploy/linux/install.sh (it runs Valvoria as the unprivileged 'valvoria' user), or set VALVORIA_ALLOW_ROOT=1 to override (not recommended).");
            // Exits with code 1 before any configuration is read, the CLI runs or a port is
            // opened.
            Environment.Exit(1);
        }
        // Management CLI: when invoked with a command verb, acts as the local admin tool for an existing instance.
        await ConfigCli.Run(args);

        // Settings live in one editable file. Env vars and appsettings.json still override.
        fileCfg = InstanceConfig.Load();

        var builder = WebApplication.CreateBuilder(args);
        // The Windows-service lifetime only takes effect when the process is actually started by
        // the Windows service manager; on other hosts it leaves the default console lifetime in
        // place.
        builder.Host.UseWindowsService();
        // Precedence is VALVORIA_DB, then the "Valvoria" connection string, then the instance
        // file. A null result means no database was configured at all, and that drives the
        // embedded-database and setup-wizard decisions below.
        var configuredDb = Environment.GetEnvironmentVariable("VALVORIA_DB")
                 ?? builder.Configuration.GetConnectionString("Valvoria")
                 ?? fileCfg.Db;
        // Used only when nothing is configured and no bundled database is started; when the
        // bundled database starts, this value is replaced with the string it returns.
        string connString = configuredDb ?? "Host=localhost;Port=5432;Database=valvoria;Username=valvoria;Password=valvoria";
        // Both secrets follow the same three-step precedence as the database: environment
        // variable, then appsettings, then the instance file.
        adminToken = Environment.GetEnvironmentVariable("VALVORIA_ADMIN_TOKEN") ?? builder.Configuration["Valvoria:AdminToken"] ?? fileCfg.AdminToken;
        signingKey = Environment.GetEnvironmentVariable("VALVORIA_SIGNING_KEY") ?? builder.Configuration["Valvoria:SigningKey"] ?? fileCfg.SigningKey;

        // Falls back to 14 days when the variable is unset, not an integer, or zero or negative;
        // for example "0" gives 14 and "30" gives 30.
        if (!int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_LEASE_TTL_DAYS"), out leaseTtlDays) || leaseTtlDays <= 0) leaseTtlDays = 14;
        // These secrets come only from environment variables or appsettings; the instance file is
        // not consulted for them.
        webhookSecret = Environment.GetEnvironmentVariable("VALVORIA_WEBHOOK_SECRET") ?? builder.Configuration["Valvoria:WebhookSecret"];
        platformToken = Environment.GetEnvironmentVariable("VALVORIA_PLATFORM_TOKEN") ?? builder.Configuration["Valvoria:PlatformToken"];
        // The raw KEK text goes through TenantSigning.ParseKek. A null kek is what the startup
        // block later treats as missing: fatal in Production, a warning elsewhere.
        kek = TenantSigning.ParseKek(Environment.GetEnvironmentVariable("VALVORIA_KEK") ?? builder.Configuration["Valvoria:Kek"] ?? fileCfg.Kek);
        cronSecret = Environment.GetEnvironmentVariable("VALVORIA_CRON_SECRET") ?? builder.Configuration["Valvoria:CronSecret"];

        // The feed URL is captured here and handed to UpdateChecker when it is registered.
        string updateFeedUrl = Environment.GetEnvironmentVariable("VALVORIA_UPDATE_FEED_URL") ?? builder.Configuration["Valvoria:UpdateFeedUrl"] ?? "https://vendor.example/version/valvoria.json";
        string noUpdateCheck = (Environment.GetEnvironmentVariable("VALVORIA_NO_UPDATE_CHECK") ?? builder.Configuration["Valvoria:NoUpdateCheck"] ?? "").Trim();
        bool noUpdateCheckSet;
        // Matching is exact after trimming, so only "1", "true" and "TRUE" disable the check;
        // "True" or "yes" leave it enabled.
        if (noUpdateCheck == "1" || noUpdateCheck == "true" || noUpdateCheck == "TRUE")
        {
            noUpdateCheckSet = true;
        }
        else
        {
            noUpdateCheckSet = false;
        }
        updateCheckDisabled = noUpdateCheckSet;

        // Like the update feed, the feedback endpoint is configurable but has a built-in default
        // when neither source sets it.
        string feedbackUrl = Environment.GetEnvironmentVariable("VALVORIA_FEEDBACK_URL") ?? builder.Configuration["Valvoria:FeedbackUrl"] ?? "https://telemetry.vendor.example/feedback";

        // The inline licence text wins over a licence file; the file is read only when the inline
        // value is blank.
        string? selfLicense = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE") ?? builder.Configuration["Valvoria:SelfLicense"] ?? fileCfg.SelfLicense;
        string? selfLicenseFile = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_FILE") ?? builder.Configuration["Valvoria:SelfLicenseFile"];
        // The file is read only when it exists. Any read failure is swallowed, leaving selfLicense
        // blank, which later evaluates as a missing licence.
        if (string.IsNullOrWhiteSpace(selfLicense) && !string.IsNullOrWhiteSpace(selfLicenseFile) && File.Exists(selfLicenseFile))
        {
            try { selfLicense = File.ReadAllText(selfLicenseFile); } catch { }
        }

        // Fixed key text that becomes selfLicensePubKey and is passed to every
        // SelfLicenseState.Evaluate call and to the setup host.
        string? embeddedPubKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAv8B5EdSh6XPlsUUJi1GGOEnEcE9I5yyX+36ZIiHRLttcO3f/N9S73LtXTLTTsl8iH+sjwP0ye4iMIv7q2OznOkRMeKpGKEtrx/olwWaDnZozyDNXnYNaRueBCNA7bVV8O+mF+anUrgPUwkLR3CLwB4Yd9oSQ79rVVh896EtMPxbnAr99YoReBqZD1TkcYKyRktg7IYoBT5+zrN+7M1dE4Q0p+YJCWwERS7cG+xro0mJIpuHDCCd9uHHwgzdYrgDyZlOE507uv1E/92x7Q8orOxx+EPfMMOX4I4in0x9EcxlrgkYtGAV7SAwcrNENM3b6ZYAok9G7PdNaSkQQ83aADQIDAQAB";
        // Null only when the literal is empty. Both setupAllowed and the InstantTrialService
        // enable flag test for a non-empty key.
        selfLicensePubKey = string.IsNullOrEmpty(embeddedPubKey) ? null : embeddedPubKey;
        selfLicenseProduct = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_PRODUCT") ?? "valvoria-self-hosted";
        // A missing, non-numeric or non-positive value gives 15 grace days; "7" gives 7.
        selfLicenseGraceDays = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_GRACE_DAYS"), out var graceDays) && graceDays > 0 ? graceDays : 15;
        selfLicenseTenant = Environment.GetEnvironmentVariable("VALVORIA_SELF_LICENSE_TENANT") ?? builder.Configuration["Valvoria:SelfLicenseTenant"];

        selfTrialTier = Environment.GetEnvironmentVariable("VALVORIA_SELF_TRIAL_TIER") ?? builder.Configuration["Valvoria:SelfTrialTier"];
        // Trial length follows the same rule as grace days, with a default of 30; for example "-1"
        // gives 30.
        selfTrialDays = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_SELF_TRIAL_DAYS"), out var trialDays) && trialDays > 0 ? trialDays : 30;

        // Operator mode needs both a platform token and a self-licence carrying the
        // "hosted_operator" feature. Here the current time is passed where the startup block
        // passes the install time, so grace is counted from now.
        operatorMode = !string.IsNullOrEmpty(platformToken)
                  && SelfLicenseState.Evaluate(selfLicense, selfLicensePubKey, selfLicenseProduct, DateTime.UtcNow, DateTime.UtcNow, selfLicenseGraceDays)
                         .HasFeature("hosted_operator");
        // Plan keys are split on commas, trimmed and empty entries dropped, then matched
        // case-insensitively; for example " Scale, ,growth" yields {Scale, growth}.
        coverageEntitledPlans = new HashSet<string>(
            (Environment.GetEnvironmentVariable("VALVORIA_COVERAGE_PLANS") ?? "scale,enterprise")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);

        // Built-in evaluation database (zero-setup).
        embeddedPg = null;
        string appDir = AppContext.BaseDirectory;
        // Data lives next to the instance config file; when no path resolves to a directory, the
        // application directory is used instead.
        dataRoot = Path.GetDirectoryName(fileCfg.SourcePath ?? InstanceConfig.ResolvePath()) ?? appDir;
        bool binariesPresent = EmbeddedPostgresManager.BinariesPresent(appDir);
        // An explicit VALVORIA_HOST of "kestrel" or "iis" (trimmed, any case) is kept. Anything
        // else is replaced by detection: IIS when ASPNETCORE_IIS_PHYSICAL_PATH is set, Kestrel
        // otherwise.
        string host = (Environment.GetEnvironmentVariable("VALVORIA_HOST") ?? "").Trim().ToLowerInvariant();
        bool hostSet;
        if (host == "kestrel" || host == "iis")
        {
            hostSet = true;
        }
        else
        {
            hostSet = false;
        }
        if (!hostSet)
            host = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH")) ? "kestrel" : "iis";
        // Controls only whether the setup wizard offers the quick-start bundled database; it needs
        // the bundled binaries and is never offered under IIS.
        bool embeddedAllowed = binariesPresent && host != "iis";

        // The first-run wizard is never offered to a multi-tenant operator instance or when there
        // is no self-licence public key.
        bool setupAllowed = !operatorMode && !string.IsNullOrEmpty(selfLicensePubKey);
        bool hasSelfLicense = !string.IsNullOrWhiteSpace(selfLicense);
        // The bundled database is used only when no connection string is configured, the instance
        // file selects embedded mode, and the binaries are present. Both operands of the
        // non-short-circuit & are plain booleans, so evaluation order has no effect.
        bool useEmbedded = (configuredDb == null && fileCfg.IsEmbedded) & binariesPresent;
        // True when a connection string was configured or the bundled database is about to start.
        bool hasDatabase = configuredDb != null | useEmbedded;
        if (useEmbedded)
        {
            // The manager keeps its data under dataRoot and reports through LogEmbeddedPostgres.
            embeddedPg = new EmbeddedPostgresManager(appDir, dataRoot, LogEmbeddedPostgres);
            // Starting the server yields the connection string used for the DbContext. The
            // instance config is saved right after, because the manager received fileCfg and the
            // saved file is the later source of embedded-mode settings.
            connString = await embeddedPg.EnsureStartedAsync(fileCfg);
            fileCfg.Save();
        }

        // In-process first-run wizard.
        if (setupAllowed && !hasDatabase)
        {
            // The community trial is offered only when no self-licence is installed and the
            // machine-level instant-trial record shows no earlier use. That service is created
            // with enabled=true just for this check.
            bool offerCommunityTrial = !hasSelfLicense && !new InstantTrialService(InstantTrialService.ResolvePath(), true).UsedOnThisMachine();
            // Keeps three version parts, e.g. 2.5.1, falling back to a fixed string when the
            // assembly has no version.
            string setupVersion = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "2.5.0";
            string requestKeyUrl = Environment.GetEnvironmentVariable("VALVORIA_REQUEST_KEY_URL")
                        ?? "https://vendor.example/request-key?product=valvoria-self-hosted";
            // The setup host takes over this builder and runs its own app. Main returns right
            // after it finishes, so nothing below runs in this process; the normal service starts
            // on the next launch with the saved settings.
            await SetupHost.RunAsync(builder, fileCfg, selfLicensePubKey, selfLicenseProduct, selfLicenseGraceDays, requestKeyUrl, setupVersion, licenseNeeded: !hasSelfLicense, dbNeeded: !hasDatabase, appDir: appDir, dataRoot: dataRoot,
                quickStartAvailable: embeddedAllowed, trialAvailable: offerCommunityTrial);
            return;
        }

        if (embeddedPg != null)
        {
            // The bundled server's lifetime is tied to the host through a hosted service, so it
            // can stop along with the web app.
            builder.Services.AddSingleton<IHostedService>(new EmbeddedPostgresLifetime(embeddedPg));
            builder.Services.Configure<HostOptions>(hostOptions =>
            {
                // With Ignore, a background service that throws does not stop the host. The
                // 30-second shutdown timeout gives hosted services, including the bundled database
                // lifetime, that long to stop.
                hostOptions.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
                hostOptions.ShutdownTimeout = TimeSpan.FromSeconds(30);
            });
        }

        // One MaintenanceGate instance is shared by the whole process; the maintenance middleware
        // below resolves that same instance from the root provider.
        builder.Services.AddSingleton<MaintenanceGate>();
        builder.Services.AddSingleton<DatabaseMigrationService>();
        // Both the DbContext and its options are scoped, so each request or explicit scope gets
        // its own context on the chosen connection string.
        builder.Services.AddDbContext<ValvoriaDbContext>(o => o.UseNpgsql(connString),
            ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        // Domain services are scoped so they share the request's DbContext.
        builder.Services.AddScoped<ActivationService>();
        builder.Services.AddScoped<ExportService>();
        builder.Services.AddScoped<ResellerService>();
        builder.Services.AddScoped<BulkAdminService>();
        builder.Services.AddScoped<TransferService>();
        builder.Services.AddScoped<FulfillmentService>();
        builder.Services.AddScoped<TeamService>();
        builder.Services.AddScoped<AuditService>();
        builder.Services.AddScoped<CreditService>();
        // A singleton holder: the startup block assigns its State once, and request handlers and
        // the telemetry callback read it later.
        builder.Services.AddSingleton<SelfLicenseHolder>();
        // The instant-trial service is enabled under the same condition as setupAllowed: not an
        // operator instance and a non-empty public key.
        builder.Services.AddSingleton(new InstantTrialService(InstantTrialService.ResolvePath(), !operatorMode && !string.IsNullOrWhiteSpace(selfLicensePubKey)));
        portalSecret = Environment.GetEnvironmentVariable("VALVORIA_PORTAL_SECRET") ?? builder.Configuration["Valvoria:PortalSecret"];
        publicUrl = Environment.GetEnvironmentVariable("VALVORIA_PUBLIC_URL") ?? builder.Configuration["Valvoria:PublicUrl"] ?? "";
        vendorEmail = Environment.GetEnvironmentVariable("VALVORIA_VENDOR_EMAIL") ?? builder.Configuration["Valvoria:VendorEmail"];
        // Branding from configuration is kept only for operator instances or when the self-licence
        // grants "white_label"; otherwise the neutral brand replaces it before it is registered
        // and used as the mail sender name.
        brand = BrandConfig.FromConfiguration(builder.Configuration);
        if (!operatorMode
            && !SelfLicenseState.Evaluate(selfLicense, selfLicensePubKey, selfLicenseProduct, DateTime.UtcNow, DateTime.UtcNow, selfLicenseGraceDays).HasFeature("white_label"))
            brand = BrandConfig.Neutral;
        builder.Services.AddSingleton(brand);
        string? smtpHost = Environment.GetEnvironmentVariable("VALVORIA_SMTP_HOST") ?? builder.Configuration["Valvoria:Smtp:Host"];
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
        // A configured SMTP host selects real delivery; without one, mail goes to
        // LoggingEmailSender instead.
        if (!string.IsNullOrEmpty(smtpHost)) builder.Services.AddSingleton<IEmailSender, SmtpEmailSender>();
        else builder.Services.AddSingleton<IEmailSender, LoggingEmailSender>();
        // The holder is registered even when kek is null, so consumers receive the null rather
        // than failing resolution.
        builder.Services.AddSingleton(new KekHolder(kek));
        builder.Services.AddScoped<AlertService>();
        // The factory captures brand and publicUrl as they stand here, after the white-label
        // check, so notifications carry the neutral brand when that feature is absent.
        builder.Services.AddSingleton<NotificationService>(sp => new NotificationService(sp.GetRequiredService<IEmailSender>(), brand, publicUrl));
        // Built per scope because it needs the scoped DbContext and AlertService; vendorEmail is
        // captured from the setting read above.
        builder.Services.AddScoped<NotificationRunner>(sp => new NotificationRunner(
            sp.GetRequiredService<ValvoriaDbContext>(), sp.GetRequiredService<NotificationService>(), vendorEmail,
            sp.GetRequiredService<AlertService>(), sp.GetRequiredService<SelfLicenseHolder>(), sp.GetRequiredService<ILogger<NotificationRunner>>()));
        // The expiry service receives the service provider itself together with its logger.
        builder.Services.AddHostedService<ExpiryNotificationService>(sp => new ExpiryNotificationService(sp, sp.GetRequiredService<ILogger<ExpiryNotificationService>>()));
        // The typed client gives each webhook delivery call a 10-second timeout.
        builder.Services.AddHttpClient<WebhookDeliveryRunner>(client => client.Timeout = TimeSpan.FromSeconds(10));
        // The delivery service receives the scope factory, not a DbContext, so it can create a
        // fresh scope for the scoped runner.
        builder.Services.AddHostedService<WebhookDeliveryService>(sp => new WebhookDeliveryService(sp.GetRequiredService<IServiceScopeFactory>(), sp.GetRequiredService<ILogger<WebhookDeliveryService>>()));
        // The same gate instance is registered in DI and passed directly to the telemetry service.
        outboundGate = OutboundGate.FromEnvironment(Environment.GetEnvironmentVariable);
        builder.Services.AddSingleton(outboundGate);

        // Whether telemetry runs depends on operator mode and VALVORIA_NO_TELEMETRY, as decided by
        // EvalTelemetryGate.
        evalTelemetryEnabled = EvalTelemetryGate.Enabled(operatorMode, Environment.GetEnvironmentVariable("VALVORIA_NO_TELEMETRY"));
        // Without an override, the buffer directory is ".valvoria" under the content root.
        string telemetryDir = Environment.GetEnvironmentVariable("VALVORIA_TELEMETRY_DIR") ?? builder.Configuration["Valvoria:TelemetryDir"]
                    ?? Path.Combine(builder.Environment.ContentRootPath, ".valvoria");
        // A non-positive or unparsable cap falls back to TelemetryBuffer.DefaultCapacity.
        int telemetryBufferMax = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_TELEMETRY_BUFFER_MAX"), out var bufferMax) && bufferMax > 0 ? bufferMax : TelemetryBuffer.DefaultCapacity;
        var telemetryBuffer = new TelemetryBuffer(Path.Combine(telemetryDir, "telemetry-buffer.jsonl"), telemetryBufferMax);
        builder.Services.AddSingleton(telemetryBuffer);
        // Each named client carries its own timeout (5 seconds here, 8 for update checks and
        // feedback), and each gets a fresh TraceContextHandler per handler pipeline.
        builder.Services.AddHttpClient("valvoria-telemetry", c => c.Timeout = TimeSpan.FromSeconds(5))
            .AddHttpMessageHandler(() => new TraceContextHandler());
        // The tuple callback reads SelfLicenseHolder.State when invoked, so a licence applied
        // after startup is reflected. It reports "licensed" only for a non-trial licence and uses
        // "unlicensed" when the edition is blank. The service is also given a twelve-hour
        // interval.
        if (evalTelemetryEnabled) builder.Services.AddHostedService<UsageTelemetryService>(sp => new UsageTelemetryService(
            sp.GetRequiredService<IServiceScopeFactory>(), sp.GetRequiredService<ILogger<UsageTelemetryService>>(), sp.GetRequiredService<IHttpClientFactory>(),
            outboundGate, telemetryBuffer,
            () => { var s = sp.GetRequiredService<SelfLicenseHolder>().State; return (s.IsLicensed && !s.IsTrial, string.IsNullOrWhiteSpace(s.Edition) ? "unlicensed" : s.Edition); },
            Environment.GetEnvironmentVariable("VALVORIA_TELEMETRY_URL") ?? UsageTelemetryService.DefaultEndpoint, TimeSpan.FromHours(12)));
        builder.Services.AddHttpClient("valvoria-update-check", c => c.Timeout = TimeSpan.FromSeconds(8))
            .AddHttpMessageHandler(() => new TraceContextHandler());
        // The checker gets only the feed URL; the disable flag was stored separately in
        // updateCheckDisabled.
        builder.Services.AddSingleton<UpdateChecker>(sp => new UpdateChecker(
            sp.GetRequiredService<IHttpClientFactory>(), sp.GetRequiredService<ILogger<UpdateChecker>>(), updateFeedUrl));

        builder.Services.AddHttpClient("valvoria-feedback", c => c.Timeout = TimeSpan.FromSeconds(8))
            .AddHttpMessageHandler(() => new TraceContextHandler());
        builder.Services.AddSingleton<FeedbackSender>(sp => new FeedbackSender(
            sp.GetRequiredService<IHttpClientFactory>(), sp.GetRequiredService<ILogger<FeedbackSender>>(), feedbackUrl));

        // SSO is built from four values, each taken from an environment variable or appsettings.
        sso = new SsoOptions(
            Environment.GetEnvironmentVariable("VALVORIA_SSO_ISSUER") ?? builder.Configuration["Valvoria:Sso:Issuer"],
            Environment.GetEnvironmentVariable("VALVORIA_SSO_AUDIENCE") ?? builder.Configuration["Valvoria:Sso:Audience"],
            Environment.GetEnvironmentVariable("VALVORIA_SSO_PUBLIC_KEY") ?? builder.Configuration["Valvoria:Sso:PublicKey"],
            Environment.GetEnvironmentVariable("VALVORIA_SSO_AUTHORITY") ?? builder.Configuration["Valvoria:Sso:Authority"]);
        // Configured SSO is blanked out unless this is an operator instance or the self-licence
        // grants "sso", so sso.Enabled depends on licensing as well as configuration.
        if (sso.Enabled && !operatorMode && !SelfLicenseState.Evaluate(selfLicense, selfLicensePubKey, selfLicenseProduct, DateTime.UtcNow, DateTime.UtcNow, selfLicenseGraceDays).HasFeature("sso"))
            sso = new SsoOptions(null, null, null, null);
        builder.Services.AddSingleton(sso);
        supabaseAuth = new SupabaseAuthOptions(
            Environment.GetEnvironmentVariable("VALVORIA_SUPABASE_URL") ?? builder.Configuration["Valvoria:Supabase:Url"],
            Environment.GetEnvironmentVariable("VALVORIA_SUPABASE_JWT_SECRET") ?? builder.Configuration["Valvoria:Supabase:JwtSecret"],
            Environment.GetEnvironmentVariable("VALVORIA_SUPABASE_ANON_KEY") ?? builder.Configuration["Valvoria:Supabase:AnonKey"]);
        builder.Services.AddSingleton(supabaseAuth);
        builder.Services.AddScoped<AuthService>();

        // Normalised to lower case and trimmed, defaulting to "free"; for example " Starter "
        // becomes "starter".
        selfSignupPlan = (Environment.GetEnvironmentVariable("VALVORIA_SELF_SIGNUP_PLAN") ?? "free").Trim().ToLowerInvariant();

        // Each provider's app is built from a pair of environment variable names: client id, then
        // client secret.
        oauth = new OAuthOptions
        {
            Google = BootstrapApp("VALVORIA_OAUTH_GOOGLE_CLIENT_ID", "VALVORIA_OAUTH_GOOGLE_CLIENT_SECRET"),
            GitHub = BootstrapApp("VALVORIA_OAUTH_GITHUB_CLIENT_ID", "VALVORIA_OAUTH_GITHUB_CLIENT_SECRET"),
        };
        oauthBase = Environment.GetEnvironmentVariable("VALVORIA_OAUTH_BASE_URL");

        lsApiKey = Environment.GetEnvironmentVariable("VALVORIA_LS_API_KEY") ?? "";
        lsStoreId = Environment.GetEnvironmentVariable("VALVORIA_LS_STORE_ID") ?? "";
        // Billing is on only when both the API key and the store id are non-empty.
        billingEnabled = !string.IsNullOrEmpty(lsApiKey) && !string.IsNullOrEmpty(lsStoreId);
        // A single HttpClient with a 15-second timeout is created once here.
        lsHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        // A set but blank value passes null to GeoIpService; an unset variable keeps the default
        // URL template with its {ip} placeholder.
        string? geoIpUrl = Environment.GetEnvironmentVariable("VALVORIA_GEOIP_URL") ?? "https://ipapi.co/{ip}/json/";
        var geoIp = new GeoIpService(string.IsNullOrWhiteSpace(geoIpUrl) ? null : geoIpUrl);
        builder.Services.AddSingleton(geoIp);

        int trustedProxyHops = 1;
        string? proxyHops = Environment.GetEnvironmentVariable("VALVORIA_TRUSTED_PROXY_HOPS");
        // Accepts zero or any positive count; blank, negative or non-numeric input keeps the
        // default of one hop.
        if (!string.IsNullOrWhiteSpace(proxyHops) && int.TryParse(proxyHops, out var hops) && hops >= 0) trustedProxyHops = hops;
        builder.Services.Configure<ForwardedHeadersOptions>(options =>
        {
            options.ForwardedHeaders =
                Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor |
                Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto;
            // ForwardLimit caps how many X-Forwarded-For entries are processed, so the default of
            // 1 honours only the entry added by the nearest proxy.
            options.ForwardLimit = trustedProxyHops;
        });

        builder.Services.AddRateLimiter(options =>
        {
            // All three policies are fixed one-minute windows keyed by client IP, with no queue:
            // request 16 from one IP inside a window under "client" is rejected at once rather
            // than delayed.
            options.AddPolicy("client", context => RateLimitPartition.GetFixedWindowLimiter(
                partitionKey: ClientIp(context),
                factory: _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 15, Window = TimeSpan.FromMinutes(1), QueueLimit = 0
                }));
            // Login and session routes get 20 requests per minute per IP.
            options.AddPolicy("auth", context => RateLimitPartition.GetFixedWindowLimiter(
                partitionKey: ClientIp(context),
                factory: _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 20, Window = TimeSpan.FromMinutes(1), QueueLimit = 0
                }));
            // Trial-email resends are limited to three per minute per IP.
            options.AddPolicy("trial-resend", context => RateLimitPartition.GetFixedWindowLimiter(
                partitionKey: ClientIp(context),
                factory: _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 3, Window = TimeSpan.FromMinutes(1), QueueLimit = 0
                }));
        });

        // Registrations must all happen above this line; the service collection cannot be changed
        // after Build.
        var app = builder.Build();
        // Safety net: a stray unhandled exception becomes an id-correlated 500, is logged, and raises a system error
        // alert (suppressed for an hour) through a fresh scope, so the failed request's pending changes are not saved again.
        // A malformed request (thrown only in Development) stays the framework's 400, as in Production.
        app.Use(async (HttpContext context, Func<Task> next) =>
        {
            // Registered first, so it wraps every later middleware and endpoint.
            try { await next(); }
            catch (Exception ex) when (ex is not BadHttpRequestException)
            {
                // Takes the first 12 hex characters of a new GUID in upper case, giving an id such
                // as ERR-3F2A9C0B11D4; the same id goes into the log, the alert, a response header
                // and the JSON body.
                var errId = "ERR-" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
                app.Logger.LogError(ex, "Unhandled error {ErrorId} on {Method} {Path}", errId, context.Request.Method, context.Request.Path);
                using (var scope = app.Services.CreateScope())
                    await scope.ServiceProvider.GetRequiredService<AlertService>().RaiseAsync("default", "system.error", $"[Valvoria] Server error {errId}",
                        $"An unhandled error occurred on {context.Request.Method} {context.Request.Path}.\nError id: {errId}\n\n{ex.GetType().Name}: {ex.Message}", ex.GetType().Name, TimeSpan.FromHours(1));
                // Once headers have been sent, the status cannot change, so the error is logged
                // and alerted but the client keeps the partial response.
                if (!context.Response.HasStarted)
                {
                    // Clear drops any buffered body and headers before the 500 problem body is
                    // written.
                    context.Response.Clear();
                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    context.Response.Headers["X-Valvoria-Error-Id"] = errId;
                    await context.Response.WriteAsJsonAsync(new { type = "about:blank", title = "Internal server error", status = 500, errorId = errId });
                }
            }
        });
        // Resolved once from the root provider; the middleware reads gate.Active on each request,
        // so toggling it takes effect immediately.
        MaintenanceGate gate = app.Services.GetRequiredService<MaintenanceGate>();
        app.Use(async (HttpContext context, Func<Task> next) =>
        {
            // During maintenance, CORS preflights, /health and anything under it, the self-licence
            // check and the database-move status stay reachable, so clients can poll progress.
            if (gate.Active && context.Request.Method != HttpMethods.Options
                && !context.Request.Path.StartsWithSegments("/health")
                && context.Request.Path != "/portal/license/self-check"
                && context.Request.Path != "/admin/database/move/status")
            {
                // Blocked requests get 503 with a two-minute Retry-After and never reach static
                // files or endpoints.
                context.Response.StatusCode = 503;
                context.Response.Headers["Retry-After"] = "120";
                await context.Response.WriteAsync("Valvoria maintenance in progress - try again shortly.");
                return;
            }
            await next();
        });
        // On first run: migrate the database, seed the plan catalog, and create the default tenant.
        // Production refuses to start without a KEK (per-tenant signing-key encryption is mandatory).
        using (var scope = app.Services.CreateScope())
        {
            // This startup scope is separate from request scopes and is disposed once seeding and
            // licence setup finish.
            var db = scope.ServiceProvider.GetRequiredService<ValvoriaDbContext>();
            // Startup can outrun Postgres (IIS host start, slow disk). Retry connection failures with backoff.
            if (db.Database.IsRelational())
            {
                // Defaults to 12 attempts; a non-positive or non-numeric override also gives 12.
                int startupDbRetries = int.TryParse(Environment.GetEnvironmentVariable("VALVORIA_STARTUP_DB_RETRIES"), out var retries) && retries > 0 ? retries : 12;
                for (int attempt = 1; ; attempt++)
                {
                    // Migrate applies pending migrations. Success ends the loop; a failure on the
                    // last attempt is not caught and stops startup.
                    try { db.Database.Migrate(); break; }
                    catch (Exception ex) when (attempt < startupDbRetries)
                    {
                        // Waits 1, 2, 3, 4, then 5 seconds for every later try; with 12 attempts
                        // that is 45 seconds over 11 retries.
                        var delay = TimeSpan.FromSeconds(Math.Min(5, attempt));
                        Console.Error.WriteLine($"[startup] database not ready (attempt {attempt}/{startupDbRetries}): {ex.Message} — retrying in {delay.TotalSeconds:0}s");
                        // A blocking sleep is acceptable here because no requests are being served
                        // yet.
                        Thread.Sleep(delay);
                    }
                }
            }
            else db.Database.EnsureCreated();
            // Idempotent: the default tenant is added only if missing, so restarts do not
            // duplicate it.
            if (!db.Tenants.Any(t => t.Id == "default"))
            {
                db.Tenants.Add(new Tenant { Id = "default", Name = "Default", Slug = "default" });
                db.SaveChanges();
            }
            // The catalogue is seeded only into an empty plans table. Edits made later through the
            // platform plan endpoints survive restarts, and changes to these literals never reach
            // a database that already has plans.
            if (!db.Plans.Any())
            {
                db.Plans.AddRange(
                    new Plan { Key = "free", Name = "Free", PriceMonthly = 0, PriceAnnual = 0, MaxActiveDevices = 25,
                               MaxProducts = 1, CoreTypesOnly = true, SelfServe = true, IsPublic = true, SortOrder = 1,
                               EventWebhooksEnabled = false, UsageHistoryRetentionDays = 30,
                               MaxCreditBlockAmount = 1000, CreditBlockSyncIntervalHours = 24,
                               Tagline = "Kick the tyres on a real product.", LimitLabel = "25 active devices",
                               FeaturesJson = SqlJsonArray(new[] { "25 active devices", "1 product", "Offline + online activation", "Node-locking & seats", "Entitlements & revocation", "All SDKs (.NET, Node, Python, Java)" }) },
                    new Plan { Key = "starter", Name = "Starter", PriceMonthly = 49, PriceAnnual = 490, MaxActiveDevices = 500,
                               MaxProducts = 3, SelfServe = true, IsPublic = true, SortOrder = 2,
                               EventWebhooksEnabled = false, UsageHistoryRetentionDays = 90,
                               MaxCreditBlockAmount = 10000, CreditBlockSyncIntervalHours = 72,
                               Tagline = "For your first paying customers.", LimitLabel = "500 active devices",
                               FeaturesJson = SqlJsonArray(new[] { "Everything in Free", "500 active devices", "3 products", "Self-service trials", "Customer self-service portal", "Merchant-of-Record checkout", "Email support" }) },
                    new Plan { Key = "growth", Name = "Growth", PriceMonthly = 149, PriceAnnual = 1490, MaxActiveDevices = 3000, SelfServe = true, IsPublic = true, Highlight = true, SortOrder = 3,
                               EventWebhooksEnabled = true, UsageHistoryRetentionDays = 365,
                               MaxCreditBlockAmount = 100000, CreditBlockSyncIntervalHours = 168,
                               Tagline = "Scaling revenue, more control.", LimitLabel = "3,000 active devices",
                               FeaturesJson = SqlJsonArray(new[] { "Everything in Starter", "3,000 active devices", "Unlimited products", "Usage-based credit metering", "Outbound webhooks", "Team roles (RBAC)" }) },
                    new Plan { Key = "scale", Name = "Scale", PriceMonthly = 449, PriceAnnual = 4490, MaxActiveDevices = 15000, Sso = true, Sla = true, WhiteLabel = true, SelfServe = true, IsPublic = true, SortOrder = 4,
                               EventWebhooksEnabled = true, UsageHistoryRetentionDays = null,
                               MaxCreditBlockAmount = 1000000, CreditBlockSyncIntervalHours = 720,
                               Tagline = "High volume, enterprise controls.", LimitLabel = "15,000 active devices",
                               FeaturesJson = SqlJsonArray(new[] { "Everything in Growth", "15,000 active devices", "SSO (SAML / OIDC)", "White-label portal", "Priority support" }) },
                    new Plan { Key = "enterprise", Name = "Enterprise", PriceMonthly = null, PriceAnnual = null, MaxActiveDevices = null, Sso = true, Sla = true, WhiteLabel = true, SelfServe = false, IsPublic = true, SortOrder = 5,
                               EventWebhooksEnabled = true, UsageHistoryRetentionDays = null,
                               MaxCreditBlockAmount = null, CreditBlockSyncIntervalHours = null,
                               Tagline = "Custom scale, SLA & deployment.", LimitLabel = "Unlimited devices",
                               FeaturesJson = SqlJsonArray(new[] { "Everything in Scale", "Unlimited active devices", "SLA & dedicated support", "Self-hosted & air-gapped option", "Custom contract & invoicing" }) });
                db.SaveChanges();
            }

            // Checked after seeding, so even a refused Production start has already migrated the
            // database.
            if (kek == null)
            {
                if (app.Environment.IsProduction())
                {
                    app.Logger.LogCritical("Refusing to start: VALVORIA_KEK is not set. In Production, per-tenant signing keys must be encrypted at rest (NFR-2). Set VALVORIA_KEK to a 32-byte base64 value (e.g. `openssl rand -base64 32`) and restart. A Postgres connection (VALVORIA_DB) is also required.");
                    Environment.Exit(1);
                }
                app.Logger.LogWarning("VALVORIA_KEK is not set: per-tenant signing keys will be stored UNENCRYPTED. Set a 32-byte base64 KEK in production (NFR-2).");
            }

            // The default tenant's creation time is used as the install date for grace
            // calculations; if that row cannot be read, the current time is used.
            DateTime installedAt = db.Tenants.Where(t => t.Id == "default").Select(t => (DateTime?)t.CreatedAt).FirstOrDefault() ?? DateTime.UtcNow;
            // Operator instances get a fixed Unconfigured state; other instances evaluate the
            // installed licence against the install date.
            SelfLicenseState selfLicenseState = operatorMode ? new SelfLicenseState { Status = SelfLicenseStatus.Unconfigured, Message = "Self-licensing does not apply to a multi-tenant SaaS operator instance." } : SelfLicenseState.Evaluate(selfLicense, selfLicensePubKey, selfLicenseProduct, installedAt, DateTime.UtcNow, selfLicenseGraceDays);
            // Instant trial when no license is installed.
            if (!operatorMode && selfLicenseState.Status == SelfLicenseStatus.Missing)
            {
                // The trial grant is persisted in a key/value table created on demand, so the
                // grant survives across processes that share the database.
                var trial = scope.ServiceProvider.GetRequiredService<InstantTrialService>();
                var community = fileCfg.CommunityMode;
                try
                {
                    db.Database.ExecuteSqlRaw("create table if not exists valvoria_meta (key text primary key, value text not null)");
                    // Column aliased to "Value" to match what SqlQueryRaw expects for a scalar
                    // string query; with no row, null is imported.
                    var stored = db.Database.SqlQueryRaw<string>("select value as \"Value\" from valvoria_meta where key = 'instant_trial_grant'").AsEnumerable().FirstOrDefault();
                    trial.ImportSignedGrant(stored);
                }
                catch { }
                SelfLicenseState? grant = trial.Evaluate(DateTime.UtcNow);
                // A grant replaces the Missing state only outside community mode; in community
                // mode the grant is still evaluated and written back, but the licence stays
                // Missing.
                if (grant != null && !community) selfLicenseState = grant;
                try
                {
                    // Writes the current grant back with an upsert on the key, so the stored copy
                    // tracks the trial service; an empty export writes nothing.
                    var env = trial.ExportSignedGrant();
                    if (!string.IsNullOrEmpty(env))
                        db.Database.ExecuteSqlRaw("insert into valvoria_meta(key, value) values ('instant_trial_grant', {0}) on conflict (key) do update set value = excluded.value", env);
                }
                catch { }
            }
            // The holder is a singleton, so this assignment from the startup scope is what later
            // requests see.
            scope.ServiceProvider.GetRequiredService<SelfLicenseHolder>().State = selfLicenseState;

            // Valid licences log at information level; other states log a warning only when they
            // are enforced, including the time after which provisioning is blocked.
            if (selfLicenseState.Status == SelfLicenseStatus.Valid)
                app.Logger.LogInformation("Valvoria self-license: {Message}", selfLicenseState.Message);
            else if (selfLicenseState.Enforced)
                app.Logger.LogWarning("Valvoria self-license [{Status}]: {Message} Provisioning blocked after {Grace:u}.", selfLicenseState.Status, selfLicenseState.Message, selfLicenseState.GraceUntilUtc);
        }

        // English and French are the only cultures, with English as the default when a request
        // names neither.
        System.Globalization.CultureInfo[] cultures = { new System.Globalization.CultureInfo("en"), new System.Globalization.CultureInfo("fr") };

        app.Use(async (HttpContext context, Func<Task> next) =>
        {
            // Headers are added before calling next, so they are in place before any later
            // component starts the response.
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
            await next();
        });
        // Forwarded headers are applied before HSTS and the rate limiter, so the client-IP
        // partition keys and scheme checks see the values supplied by the trusted proxy.
        app.UseForwardedHeaders();

        string hsts = (Environment.GetEnvironmentVariable("VALVORIA_HSTS") ?? "").Trim();
        // HSTS is off only for "off", "false" (any case) or "0"; any other value, including empty,
        // leaves it on.
        bool hstsEnabled = !string.Equals(hsts, "off", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(hsts, "false", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(hsts, "0", StringComparison.Ordinal);
        // A positive integer sets max-age in seconds, for example "600" gives 600. Anything else
        // uses 31536000, one 365-day year.
        int hstsMaxAge = int.TryParse(hsts, out var hstsSeconds) && hstsSeconds > 0 ? hstsSeconds : 31536000;
        app.Use((HttpContext context, Func<Task> next) => ApplyHstsAsync(context, next, hstsEnabled, hstsMaxAge));

        // The limiter must sit before endpoint execution for the RequireRateLimiting policies on
        // the routes to apply; requests it rejects get the limiter's rejection status.
        app.UseRateLimiter();

        // Static files are served ahead of localization and the database-move handler, but behind
        // the maintenance gate and rate limiter.
        app.UseStaticFiles(new StaticFileOptions { OnPrepareResponse = PrepareStaticFileResponse });
        app.UseRequestLocalization(new RequestLocalizationOptions
        {
            DefaultRequestCulture = new Microsoft.AspNetCore.Localization.RequestCulture("en"),
            SupportedCultures = cultures,
            SupportedUICultures = cultures,
        });
        // Runs for every request not answered by static files.
        app.Use(HandleDatabaseMoveAsync);

        // Stored as a three-part version, with a different fallback string than the setup path
        // uses.
        appVersion = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "2.0.0";
        string databaseMode = fileCfg.IsEmbedded ? "embedded" : "external";
        // The warning keys on the instance file's mode, not on whether the bundled server was
        // started in this run.
        if (databaseMode == "embedded") app.Logger.LogWarning(
            "Valvoria is running on the BUILT-IN evaluation database (single machine, no backups, no HA). "
            + "For production, move to your own PostgreSQL: Settings -> Database -> Move to my own PostgreSQL.");
        app.MapGet("/health", GetHealth);
        // Readiness returns 200 only when the database accepts a connection; a false result or an
        // exception raises a database alert and returns 503.
        app.MapGet("/health/ready", async (ValvoriaDbContext db, AlertService alerts) =>
        {
            try { if (await db.Database.CanConnectAsync()) return Results.Ok(new { status = "ready" }); }
            catch { }
            await RaiseDbErrorAsync(alerts);
            return Results.StatusCode(503);
        });
        app.MapPost("/internal/notifications/run", RunNotificationsAsync);
        app.MapPost("/internal/webhooks/deliver", DeliverWebhooksAsync);
        app.MapGet("/", GetRoot);
        app.MapGet("/dashboard", GetDashboardAsync);

        app.MapGet("/platform", GetPlatformPage);
        app.MapGet("/branding", GetBranding);

        // Public activation endpoint (rate-limited; SDK flow, not admin-tokened)
        app.MapPost("/v1/activate", async (HttpContext ctx, ActivationService svc, AuditService audit, ValvoriaDbContext db, SelfLicenseHolder state) =>
        {
            ActivateRequest body;
            // A malformed JSON body becomes a 400 carrying the exception message.
            try { body = await JsonBody<ActivateRequest>(ctx.Request); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
            // Once the self-licence has expired and its grace has ended, activation returns HTTP
            // 402 with a machine-readable state before any activation work is done.
            if (state.State.RuntimeBlocked(DateTime.UtcNow))
                return Results.Json(new
                {
                    ok = false,
                    state = "self_license_expired",
                    message = "Self-license has expired and grace has ended — activation is blocked. Renew on your portal and paste the file under Control → Account → Valvoria licence.",
                    self_license_required = true,
                }, statusCode: 402);
            return await ActivateAsync(ctx, body, svc, audit, db, state);
        }).RequireRateLimiting("client");

        // Credit consumption and balance reads share the client per-IP limit.
        app.MapPost("/v1/consume", ConsumeAsync)
            .RequireRateLimiting("client");
        app.MapPost("/v1/balance", GetClientBalanceAsync)
            .RequireRateLimiting("client");

        // Consumer and disposable mailbox domains, matched without regard to case.
        freeEmailDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Free / consumer
            "gmail.com","googlemail.com","yahoo.com","yahoo.co.uk","yahoo.co.in","ymail.com","rocketmail.com",
            "hotmail.com","hotmail.co.uk","outlook.com","outlook.fr","live.com","msn.com","passport.com",
            "icloud.com","me.com","mac.com","aol.com",
            "protonmail.com","proton.me","pm.me",
            "gmx.com","gmx.net","mail.com","zoho.com","yandex.com","yandex.ru",
            "qq.com","163.com","126.com","foxmail.com","hey.com","fastmail.com","tutanota.com","tuta.io","hushmail.com","inbox.com",
            "mailinator.com","10minutemail.com","guerrillamail.com","yopmail.com","trashmail.com","getnada.com","temp-mail.org",
        };

        // Each browser-facing trial route pairs an OPTIONS handler that adds the public CORS
        // headers with a rate-limited POST.
        app.MapMethods("/v1/trial", new[] { "OPTIONS" }, (HttpContext ctx) => { AddPublicCors(ctx); return Results.Ok(); });
        app.MapPost("/v1/trial", RequestTrialAsync).RequireRateLimiting("client");
        app.MapMethods("/v1/trial/resend", new[] { "OPTIONS" }, (HttpContext ctx) => { AddPublicCors(ctx); return Results.Ok(); });
        // Resends use the tighter three-per-minute policy instead of the client limit.
        app.MapPost("/v1/trial/resend", ResendTrialAsync).RequireRateLimiting("trial-resend");

        app.MapMethods("/v1/self-trial", new[] { "OPTIONS" }, (HttpContext ctx) => { AddPublicCors(ctx); return Results.Ok(); });
        app.MapPost("/v1/self-trial", StartSelfTrialAsync).RequireRateLimiting("client");

        app.MapPost("/v1/validate", ValidateLicenseAsync).RequireRateLimiting("client");
        app.MapPost("/v1/coverage", CheckCoverageEligibilityAsync).RequireRateLimiting("client");
        app.MapPost("/v1/free-seat", ClaimFreeSeatAsync).RequireRateLimiting("client");

        // Fulfilment and commerce webhooks carry no rate-limit policy.
        app.MapPost("/webhooks/fulfill", FulfillWebhookAsync);
        app.MapPost("/webhooks/fulfill/{tenant}", FulfillTenantWebhookAsync);
        app.MapPost("/webhooks/commerce/{provider}/{tenant}", CommerceWebhookAsync);

        // Admin: generate or rotate the outbound-webhook HMAC secret.
        app.MapPost("/admin/webhook-secret/rotate", RotateOwnWebhookSecretAsync);

        app.MapPost("/admin/event-webhook", SetEventWebhookAsync);
        app.MapGet("/admin/event-webhook", GetEventWebhookAsync);

        app.MapGet("/admin/event-webhook/deliveries", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, int? limit, string? state) =>
        {
            // Only callers with Manage capability get past this check; who.TenantId scopes every
            // row returned.
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (denied != null) return denied;
            Tenant? t = await db.Tenants.FirstOrDefaultAsync(t => t.Id == who.TenantId);
            if (t == null) return Results.Unauthorized();
            var query = db.CreditEvents.AsNoTracking().Where(d => d.TenantId == t.Id);
            // An unknown or missing state value applies no filter. "failed" means undelivered
            // after reaching MaxAttempts; "pending" means undelivered with attempts left.
            if (state == "delivered") query = query.Where(d => d.DeliveredUtc != null);
            else if (state == "failed") query = query.Where(d => d.DeliveredUtc == null && d.Attempts >= WebhookDeliveryRunner.MaxAttempts);
            else if (state == "pending") query = query.Where(d => d.DeliveredUtc == null && d.Attempts < WebhookDeliveryRunner.MaxAttempts);
            // Defaults to 50 and is clamped to 1..200; limit=0 returns 1 row and limit=500 returns
            // 200.
            var take = Math.Clamp(limit ?? 50, 1, 200);
            var rows = await query.OrderByDescending(d => d.At)
                .Take(take)
                .Select(d => new
                {
                    id = d.Id,
                    eventId = d.Id,
                    type = WebhookDeliveryRunner.EventName(d.Type),
                    createdAt = d.At,
                    state = d.DeliveredUtc != null ? "delivered" : d.Attempts >= WebhookDeliveryRunner.MaxAttempts ? "failed" : "pending",
                    attempts = d.Attempts,
                    maxAttempts = WebhookDeliveryRunner.MaxAttempts,
                    nextAttemptAt = d.NextAttemptUtc,
                    deliveredAt = d.DeliveredUtc,
                    lastError = d.LastError,
                })
                .ToListAsync();
            // The response also echoes the tenant slug and the currently configured URL next to
            // the newest-first rows.
            return Results.Ok(new { tenant = t.Slug, configuredUrl = t.EventWebhookUrl, count = rows.Count, deliveries = rows });
        });

        app.MapDelete("/admin/event-webhook", ClearEventWebhookAsync);

        // Platform: rotate a tenant's outbound-webhook secret (shown once). Platform-tokened.
        app.MapPost("/platform/tenants/{id}/rotate-webhook-secret", RotateTenantWebhookSecretAsync);

        // Signing-key import and rotation are per tenant under the platform routes; the public key
        // is read per tenant under admin.
        app.MapPost("/platform/tenants/{id}/signing-key", ImportSigningKeyAsync);
        app.MapPost("/platform/tenants/{id}/rotate-signing-key", RotateSigningKeyAsync);
        app.MapGet("/admin/public-key", GetPublicKeyAsync);

        // Licence management routes follow; each handler is bound here without an added rate-limit
        // policy.
        app.MapPost("/admin/licenses", CreateLicenseAsync);
        app.MapGet("/admin/licenses/{id}", GetLicenseAsync);
        app.MapGet("/admin/licenses", ListLicensesAsync);

        // Revocation feed: only this tenant's revoked licences.
        app.MapGet("/admin/revocation-list", GetRevocationListAsync);

        app.MapGet("/admin/export", ExportLicensesAsync);
        app.MapGet("/admin/stats", GetStatsAsync);

        app.MapPost("/admin/licenses/bulk-revoke", BulkRevokeLicensesAsync);

        app.MapPost("/admin/licenses/bulk-seats", BulkSetLicenseSeatsAsync);

        app.MapPost("/admin/licenses/{id}/revoke", RevokeLicenseAsync);
        app.MapPost("/admin/licenses/{id}/transfer", TransferLicenseAsync);
        app.MapGet("/admin/licenses/{id}/transfers", GetLicenseTransfersAsync);
        app.MapGet("/admin/licenses/{id}/file", GetLicenseFileAsync);
        app.MapGet("/admin/licenses/{id}/coverage", GetCoverageAsync);
        app.MapPost("/admin/licenses/{id}/coverage/grants", GrantCoverageAsync);
        app.MapPost("/admin/licenses/{id}/coverage/revoke", RevokeCoverageAsync);
        app.MapPost("/admin/licenses/{id}/coverage/mode", SetCoverageModeAsync);
        app.MapPost("/admin/licenses/{id}/coverage/preset", ApplyCoveragePresetAsync);
        app.MapGet("/admin/licenses/{id}/coverage/block", GetCoverageBlockAsync);
        app.MapGet("/admin/licenses/{id}/coverage/check", CheckLicenseCoverageAsync);
        app.MapPost("/admin/licenses/{id}/renew", RenewLicenseAsync);
        app.MapPost("/admin/licenses/{id}/free-seat", FreeSeatAsync);
        app.MapGet("/admin/audit", GetAuditAsync);

        app.MapGet("/admin/notifications", ListNotificationsAsync);

        // Admin: tenant profile (plan, timezone, business hours, grace) + workspace usage counts.
        app.MapGet("/admin/account", GetAccountAsync);

        app.MapGet("/admin/overview", GetOverviewAsync);

        // Write workspace profile: display name + customer-facing self-billing only.
        app.MapPost("/admin/workspace", RenameWorkspaceAsync);

        app.MapGet("/admin/alerts", ListAlertsAsync);

        // Admin: configure tenant-scoped SMTP for security alert emails.
        app.MapPost("/admin/alerts/smtp", SaveAlertSmtpAsync);

        app.MapPost("/admin/alerts/rules", CreateAlertRuleAsync);
        app.MapPost("/admin/alerts/test", SendTestAlertAsync);
        app.MapPost("/admin/licenses/{id}/offline-lease", RefreshOfflineLeaseAsync);
        app.MapPost("/admin/licenses/{id}/deactivate", DeactivateMachineAsync);
        app.MapPost("/admin/billing/checkout", CreateCheckoutAsync);
        app.MapGet("/admin/usage", GetUsageAsync);

        // Credit pools, per-product action costs, consumption, usage reports and credit blocks.
        app.MapPost("/admin/credit-pools", CreateCreditPoolAsync);
        app.MapGet("/admin/credit-pools", ListCreditPoolsAsync);
        app.MapGet("/admin/credit-pools/{id}", GetCreditPoolAsync);
        app.MapGet("/admin/credit-pools/{id}/balance", GetCreditPoolBalanceAsync);
        app.MapPost("/admin/credit-pools/{id}/grant", GrantCreditsAsync);
        app.MapPost("/admin/credit-pools/{id}/topup", TopUpCreditsAsync);
        app.MapPost("/admin/credit-pools/{id}/deduct", DeductCreditsAsync);
        app.MapPost("/admin/credit-pools/{id}/transfer", TransferCreditsAsync);
        app.MapPost("/admin/products/{slug}/action-costs", SetActionCostAsync);
        app.MapGet("/admin/products/{slug}/action-costs", ListActionCostsAsync);
        app.MapDelete("/admin/products/{slug}/action-costs/{action}", DeleteActionCostAsync);
        app.MapPost("/admin/licenses/{key}/consume", ConsumeByActionAsync);
        app.MapGet("/admin/credit-events", ListCreditEventsAsync);
        app.MapGet("/admin/credit-pools/{id}/usage", GetCreditPoolUsageAsync);
        app.MapGet("/admin/credit-pools/{id}/usage.csv", ExportCreditPoolUsageCsvAsync);
        app.MapGet("/admin/credit-usage", GetCreditUsageAsync);
        app.MapPost("/admin/credit-pools/{id}/blocks", IssueCreditBlockAsync);
        app.MapPost("/admin/credit-blocks/{blockId}/reconcile", ReconcileCreditBlockAsync);
        app.MapGet("/admin/credit-blocks", ListCreditBlocksAsync);

        // Self-licence routes: read the state, start a trial, switch between community and trial,
        // or apply a licence.
        app.MapGet("/admin/self-license", GetSelfLicenseAsync);
        app.MapPost("/admin/self-license/instant-trial", StartInstantTrialAsync);
        app.MapPost("/admin/self-license/use-community", UseCommunityAsync);
        app.MapPost("/admin/self-license/use-trial", UseTrialAsync);
        app.MapPost("/admin/self-license/apply", ApplySelfLicenseAsync);

        app.MapGet("/admin/update-check", CheckForUpdatesAsync);
        app.MapPost("/admin/feedback", SendFeedbackAsync);

        app.MapGet("/admin/database", async (HttpContext ctx, TeamService team, ValvoriaDbContext db, DatabaseMigrationService migration) =>
        {
            // Reading database status needs only Read capability, unlike the moves and backups
            // below.
            var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (denied != null) return denied;
            return Results.Ok(await BuildDatabaseStatusAsync(db, migration, ctx.RequestAborted));
        });
        app.MapPost("/admin/database/backup", BackupDatabaseAsync);
        app.MapGet("/admin/database/export", ExportDatabaseAsync);
        app.MapPost("/admin/database/move", MoveDatabaseAsync);
        // This status route is one of the paths the maintenance gate lets through.
        app.MapGet("/admin/database/move/status", GetDatabaseMoveStatusAsync);
        app.MapGet("/admin/self-diagnostics", GetSelfDiagnosticsAsync);

        app.MapGet("/admin/products", GetProductsAsync);
        app.MapPost("/admin/products", RegisterProductAsync);
        app.MapPost("/admin/products/{slug}/signing-key", SetProductSigningKeyAsync);
        app.MapPost("/admin/products/{slug}/trial", SetProductTrialAsync);
        app.MapPost("/admin/products/{slug}/tiers", UpsertProductTierAsync);
        app.MapPost("/admin/products/{slug}/releases", RegisterReleaseAsync);
        app.MapGet("/admin/products/{slug}/releases", ListReleasesAsync);
        app.MapGet("/admin/products/{slug}/releases/preview", PreviewReleaseAsync);
        app.MapPost("/admin/products/{slug}/coverage/migrate", MigrateCoverageAsync);
        app.MapGet("/admin/products/{slug}/coverage/readiness", GetCoverageReadinessAsync);
        app.MapPost("/admin/products/{slug}/coverage/backfill", BackfillCoverageAsync);
        app.MapGet("/admin/products/{slug}/coverage/export", ExportCoverageAsync);
        app.MapPost("/admin/products/{slug}/coverage/reconcile-fallback", ReconcileCoverageFallbackAsync);
        app.MapDelete("/admin/products/{slug}/tiers/{name}", DeleteProductTierAsync);
        app.MapGet("/admin/licenses/{id}/activations", ListActivationsAsync);

        app.MapPost("/admin/tiers", UpsertTierAsync);
        app.MapGet("/admin/tiers", ListTiersAsync);
        app.MapDelete("/admin/tiers/{name}", DeleteTierAsync);

        app.MapPost("/admin/resellers", CreateResellerAsync);
        app.MapGet("/admin/resellers", ListResellersAsync);
        app.MapPost("/admin/resellers/{id}", UpdateResellerAsync);

        app.MapPost("/admin/team", AddTeamMemberAsync);
        app.MapGet("/admin/team", ListTeamAsync);
        app.MapPost("/admin/team/{id}", UpdateTeamMemberAsync);
        app.MapDelete("/admin/team/{id}", RemoveTeamMemberAsync);
        app.MapPost("/admin/team/{id}/reset-mfa", ResetMemberMfaAsync);
        app.MapPost("/admin/team/{id}/set-password", SetMemberPasswordAsync);

        // Credential-bearing auth routes use the "auth" limiter; the OAuth redirect and callback
        // routes have none.
        app.MapGet("/auth/methods", GetAuthMethods);
        app.MapPost("/auth/login", LoginAsync).RequireRateLimiting("auth");
        app.MapPost("/auth/mfa", VerifyMfaAsync).RequireRateLimiting("auth");
        app.MapPost("/auth/sso", SsoLoginAsync).RequireRateLimiting("auth");
        app.MapPost("/auth/session", CreateSessionAsync).RequireRateLimiting("auth");
        app.MapGet("/auth/me", GetCurrentUserAsync).RequireRateLimiting("auth");
        app.MapGet("/auth/oauth/{provider}", StartOAuth);
        app.MapGet("/auth/oauth/{provider}/callback", OAuthCallbackAsync);

        // Platform routes cover tenants, plans and issued self-licences; /plans is the public
        // catalogue.
        app.MapPost("/platform/tenants", CreateTenantAsync);
        app.MapGet("/platform/tenants", ListTenantsAsync);
        app.MapPost("/platform/tenants/{id}", UpdateTenantAsync);
        app.MapGet("/plans", ListPublicPlansAsync);
        app.MapGet("/platform/plans", ListPlatformPlansAsync);
        app.MapPost("/platform/plans/{key}", UpsertPlanAsync);
        app.MapPost("/platform/self-licenses", IssueSelfLicenseAsync);
        app.MapGet("/platform/self-licenses", ListSelfLicensesAsync);

        // Only the portal link request is rate-limited; the other portal routes rely on their
        // handlers.
        app.MapPost("/portal/request-link", RequestPortalLinkAsync).RequireRateLimiting("auth");
        app.MapGet("/portal/licenses", ListPortalLicensesAsync);
        app.MapGet("/portal/license/{id}/key", GetPortalLicenseKeyAsync);
        app.MapGet("/portal/license/{id}/coverage", GetPortalLicenseCoverageAsync);
        app.MapGet("/portal/license/{id}/file", GetPortalLicenseFileAsync);
        app.MapGet("/portal/license/{id}/credits", GetPortalLicenseCreditsAsync);
        app.MapPost("/portal/license/{id}/free-seat", ClaimPortalFreeSeatAsync);
        app.MapGet("/portal", GetPortalPage);

        // Reseller issuing, listing and revocation.
        app.MapPost("/reseller/licenses", IssueResellerLicenseAsync);
        app.MapGet("/reseller/licenses", ListResellerLicensesAsync);
        app.MapPost("/reseller/licenses/{id}/revoke", RevokeResellerLicenseAsync);

        // Blocks until the host shuts down, which also stops the hosted services, including the
        // bundled database lifetime when one is registered.
        app.Run();
    }
}
