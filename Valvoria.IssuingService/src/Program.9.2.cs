/*
 * Configures and runs the issuing web service. It registers the application services, adding some
 * only when the Auth or Valvoria configuration sections exist, and sets up a PostgreSQL EF Core
 * context and a rate-limit policy named "auth". After building, it optionally migrates and seeds
 * the database, then adds middleware that sets security headers and copies the caller's bearer
 * token into ctx.Items["login_token"]. It maps three read-only endpoints, each of which first
 * calls Admin with Capability.Read and returns its denial result when one is produced.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService.Api;
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddSingleton<PoolService>();
builder.Services.AddSingleton<WalletService>();
builder.Services.AddSingleton<ActivationService>();
builder.Services.AddSingleton<PolicyService>();
builder.Services.AddSingleton<CheckoutService>();
builder.Services.AddSingleton<ReceiptService>();
builder.Services.AddSingleton<EventLogger>();
builder.Services.AddSingleton<EventService>();
builder.Services.AddSingleton<IntegrationService>();
builder.Services.AddSingleton<MeteringService>();
builder.Services.AddSingleton<WebhookDispatcher>();
builder.Services.AddSingleton<MachineService>();
builder.Services.AddSingleton<IpRateLimiter>();
builder.Services.AddScoped<WhiteLabelService>();
builder.Services.AddSingleton<OrgSettingsService>();
builder.Services.AddSingleton<DevicePollingService>();
builder.Services.AddSingleton<FxService>();
builder.Services.AddSingleton<LicenseOperationsService>();
// The services below, including KeycloakAdminService and OidcService, are registered only when an
// "Auth" section is present.
var authEnabled = builder.Configuration.GetSection("Auth").Exists();
if(authEnabled){
  builder.Services.AddSingleton<OidcService>();
  builder.Services.AddHttpClient();
  builder.Services.AddSingleton<JwksService>();
  builder.Services.AddSingleton<KeycloakAdminService>();
  builder.Services.AddSingleton<OrgProvisioningService>();
  builder.Services.AddScoped<WebhookService>();
  builder.Services.AddScoped<KeycloakRealmService>();
}

builder.Services.AddSingleton<CryptoUtil>();
builder.Services.AddSingleton<SkuService>();
builder.Services.AddSingleton<KeybundleService>();
builder.Services.AddSingleton<VersionService>();
builder.Services.AddSingleton<AccountService>();
builder.Services.AddScoped<KeyService>();
builder.Services.AddScoped<BootstrapService>();
builder.Services.AddScoped<TeamService>();
builder.Services.AddScoped<AuditService>();
builder.Services.AddSingleton<LicenseCryptoService>();
builder.Services.AddSingleton<NotificationService>();
builder.Services.AddSingleton<MetricsService>();
builder.Services.AddHttpClient();
var valvoriaSection=builder.Configuration.GetSection("Valvoria");
if(valvoriaSection.Exists()){
  builder.Services.AddSingleton<ValvoriaIntegrationService>();
}
// The null-forgiving operator hides a missing "Database" connection string until the context is
// used. Ignoring PendingModelChangesWarning keeps Database.Migrate at startup from failing on that
// warning.
builder.Services.AddDbContext<ValvoriaDbContext>(option=>option.UseNpgsql(builder.Configuration.GetConnectionString("Database")!)
  .ConfigureWarnings(warnings=>warnings.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning)));
builder.Services.AddRateLimiter(limiterOptions=>{
// Paths are matched with StartsWith, so entries ending in "/" cover every subpath and "/v1/cancel"
// also covers longer paths that begin with it.
var authPaths=new[]{"/v1/login","/v1/totp/","/v1/passkey/","/v1/license/key-recovery/","/v1/license/balance","/v1/license/catalog","/v1/keybundle/import","/v1/my/groups","/v1/cancel"};
limiterOptions.AddPolicy("auth",ctx=>{
    var p=ctx.Request.Path.Value??"";
    // Requests to any other path share one unlimited partition.
    if(!authPaths.Any(path=>p.StartsWith(path)))return RateLimitPartition.GetNoLimiter("public");
    var key=(ctx.Connection.RemoteIpAddress?.ToString()??"unknown")+"|"+p.Split('?')[0];
    return RateLimitPartition.GetFixedWindowLimiter(key,_=>new()
      {Window=TimeSpan.FromMinutes(1),PermitLimit=8,QueueLimit=0});
});
});
var app = builder.Build();
using(var scope=app.Services.CreateScope()){
var config=scope.ServiceProvider.GetRequiredService<IConfiguration>();
// Migration runs unless Database:MigrateOnStartup is explicitly false, and it finishes before
// seeding and before any request is served.
if(config.GetValue("Database:MigrateOnStartup",true))scope.ServiceProvider.GetRequiredService<ValvoriaDbContext>().Database.Migrate();
}
if(args.Contains("--seed-demo"))
{
 using var s=app.Services.CreateScope();
 // Seeding runs only with the --seed-demo argument, after migration, so the schema already exists.
 var db=s.ServiceProvider.GetRequiredService<ValvoriaDbContext>();await ValvoriaSeed.Run(db,"Demo org","Product","Gold");
}
// Off by default. It is registered first so that later middleware sees the forwarded client
// address.
if(app.Configuration.GetValue("ForwardedHeaders",false))app.UseForwardedHeaders(new(){ForwardedHeaders=ForwardedHeaders.All});
app.Use(async(ctx,next)=>{ctx.Response.Headers["X-Content-Type-Options"]="nosniff";ctx.Response.Headers["X-Frame-Options"]="DENY";ctx.Response.Headers["Referrer-Policy"]="no-referrer";await next();});
app.Use(async(ctx,next)=>{
  var p=ctx.Request.Path.Value??"";
  // Replace strips "Bearer " wherever it occurs. An empty header falls back to the access_token
  // query parameter, and the result is stored even when null.
  if(p.StartsWith("/v1")){string? token=ctx.Request.Headers.Authorization.ToString().Replace("Bearer ","");if(string.IsNullOrWhiteSpace(token))token=ctx.Request.Query["access_token"];ctx.Items["login_token"]=token;}
  await next();
});
var rateLimitsEnabled=builder.Configuration.GetValue("RateLimits:Enabled",true);
// Because the key embeds the serialized default tiers, changing TierMap.DefaultTiers produces a
// new cache key instead of reusing a stale entry.
var tiersCacheKey="tiers:"+JsonSerializer.Serialize(TierMap.DefaultTiers,ValvoriaSerializer.JsonOptions);
app.MapGet("/v1/catalog/sku-options",async(HttpContext ctx,TeamService team,ValvoriaDbContext db)=>{
var(denied,_)=await Admin(ctx,Capability.Read,team,db);if(denied!=null)return denied;
const string key="catalog:sku-options";
var cachedJson=ctx.RequestServices.GetRequiredService<KeybundleService>().TryGetCache<string>(key);
// A cached JSON string is returned verbatim and skips every database query below.
if(cachedJson!=null)return Results.Content(cachedJson,"application/json");
var products=await db.Products.ToListAsync();
// Counts product-tier rows that have not been revoked, grouped by tier code.
var lookup=await db.ProductTiers.Where(x=>x.RevokedAt==null).GroupBy(x=>x.Tier).Select(x=>new{tier=x.Key,count=x.Count()}).ToListAsync();
var tiersCached=ctx.RequestServices.GetRequiredService<KeybundleService>().TryGetCache<List<ProductTier>>(tiersCacheKey);
if(tiersCached==null){tiersCached=TierMap.DefaultTiers;ctx.RequestServices.GetRequiredService<KeybundleService>().SetCache(tiersCacheKey,tiersCached);}
var tierSeen=lookup.ToDictionary(x=>x.tier,x=>x.count);
// The output follows the cached tier list. Tiers with no active rows get a count of 0, and codes
// missing from that list are left out.
var tiers=tiersCached.Select(tier=>new{tier=tier.Code,name=tier.Name,count=tierSeen.GetValueOrDefault(tier.Code,0)}).ToList();
return Results.Json(new{products,tiers,updatedAt=DateTime.UtcNow});
});
app.MapGet("/v1/license-events",async(HttpContext ctx,ValvoriaDbContext db,TeamService team,string? license,string? type)=>{
var(denied,_)=await Admin(ctx,Capability.Read,team,db);if(denied!=null)return denied;
var events=db.CreditEvents.AsQueryable();
if(!string.IsNullOrEmpty(license))events=events.Where(x=>x.LicenseId==license);
if(!string.IsNullOrEmpty(type))events=events.Where(x=>x.Type==type);
// Filters combine with AND, and the result is capped at the 500 newest events with timestamps in
// round-trip "O" format.
var list=await events.OrderByDescending(x=>x.At).Take(500).Select(x=>new{id=x.Id.ToString(),poolId=x.PoolId.ToString(),licenseId=x.LicenseId,type=x.Type,balance=x.Balance,suggestedTopUp=x.SuggestedTopUp,at=x.At.ToString("O")}).ToListAsync();
return Results.Ok(new{updatedAt=DateTime.UtcNow.ToString("O"),events=list});
});
app.MapGet("/v1/license-blocks",async(HttpContext ctx,ValvoriaDbContext db,TeamService team,string? pool)=>{
var(denied,_)=await Admin(ctx,Capability.Read,team,db);if(denied!=null)return denied;
var blocks=db.CreditBlocks.AsQueryable();
// A pool value that is not a GUID is ignored, so all blocks are listed.
if(!string.IsNullOrEmpty(pool)&&Guid.TryParse(pool,out var pid))blocks=blocks.Where(x=>x.PoolId==pid);
var list=await blocks.OrderByDescending(x=>x.IssuedUtc).Take(500).Select(x=>new{blockId=x.Id.ToString(),poolId=x.PoolId.ToString(),amount=x.Amount,machineId=x.MachineId,issuedUtc=x.IssuedUtc.ToString("O"),expiresUtc=x.ExpiresUtc!=null?x.ExpiresUtc.Value.ToString("O"):null,reconciledUtc=x.ReconciledUtc!=null?x.ReconciledUtc.Value.ToString("O"):null,consumed=x.Consumed}).ToListAsync();
return Results.Ok(new{blocks=list});
});
// Added after the endpoints are mapped but still runs before them, and is disabled only when
// RateLimits:Enabled is false.
if(rateLimitsEnabled)app.UseRateLimiter();
app.UseStaticFiles();
app.Run();
