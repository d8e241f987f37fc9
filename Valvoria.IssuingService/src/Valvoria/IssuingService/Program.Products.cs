/*
 * Admin endpoints for managing a tenant's products: creating or updating a product with optional
 * trial settings, generating or rotating its signing key, and replacing its trial settings. Each
 * handler first checks the caller's Manage capability through RequireCapabilityAsync and returns
 * that denial unchanged if one comes back. Lookups ignore query filters and match on the caller's
 * TenantId plus the slug. Changes are saved before the audit entry is recorded, so an audited
 * action has already been persisted.
 */
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;

using Valvoria.IssuingService;

public partial class Program
{
        /// <summary>
        /// Upserts a product keyed on tenant and slug; the slug comes from Slugify applied to
        /// req.Slug, or to req.Name when Slug is blank. Trial fields change only when TrialDays is
        /// supplied.
        /// </summary>
        internal static async Task<IResult> RegisterProductAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, CreateProductRequest req, SelfLicenseHolder self)
        {
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (deny is not null) return deny;
            if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { message = UiMessages.Get("err.nameRequired") });
            var slug = Slugify(string.IsNullOrWhiteSpace(req.Slug) ? req.Name : req.Slug);
            var existing = await db.Products.IgnoreQueryFilters().FirstOrDefaultAsync(p => p.TenantId == who.TenantId && p.Slug == slug);
            // A self-licensed instance defines up to its edition's product cap. Renaming/updating an existing product never counts; only a brand-new one does.
            if (existing is null && self.State.IsLicensed && self.State.MaxProducts is int slpCap)
            {
                // With no tenant predicate, this counts product rows across every tenant on the
                // instance. For example, with a cap of 5 and 5 rows, a new product gets 402, while
                // an update to an existing product skips this check.
                var slpCount = await db.Products.IgnoreQueryFilters().CountAsync();
                if (slpCount >= slpCap)
                    return Results.Json(new { message = $"This Valvoria instance's license allows up to {slpCap} products. Upgrade your Valvoria edition to define more." }, statusCode: 402);
            }
            if (existing is null)
            {
                var prod = new Product { TenantId = who.TenantId, Slug = slug, Name = req.Name.Trim(), Description = req.Description };
                // Negative trial days clamp to 0, so -7 becomes 0. Seats that are null or not
                // positive become 1, so -3 becomes 1.
                if (req.TrialDays is int td) { prod.TrialDays = Math.Max(0, td); prod.TrialTier = req.TrialTier; prod.TrialSeats = req.TrialSeats is null or <= 0 ? 1 : req.TrialSeats.Value; } // brand-new trial (§5.5)
                db.Products.Add(prod);
            }
            else
            {
                existing.Name = req.Name.Trim();
                existing.Description = req.Description;
                if (req.TrialDays is int td) { existing.TrialDays = Math.Max(0, td); existing.TrialTier = req.TrialTier; existing.TrialSeats = req.TrialSeats is null or <= 0 ? 1 : req.TrialSeats.Value; } // upsert can also set the trial
            }
            await db.SaveChangesAsync();
            await audit.RecordAsync(who, "product.upsert", slug, null, true);
            // The response id is the derived slug, not req.Slug, so callers learn the normalized
            // key.
            return Results.Ok(new { id = slug, name = req.Name.Trim(), description = req.Description });
        }

        internal static async Task<IResult> SetProductSigningKeyAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, ProductSigningKeyRequest req)
        {
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (deny is not null) return deny;
            var p = await db.Products.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.TenantId == who.TenantId && x.Slug == slug);
            if (p is null) return Results.NotFound(new { message = "Product not found." });

            // A product counts as rotating once it holds an encrypted private key. Rotation must
            // be requested explicitly; a null request or Rotate other than true gets 409.
            var rotating = !string.IsNullOrEmpty(p.SigningKeyEnc);
            if (rotating && !(req?.Rotate ?? false))
                return Results.Conflict(new { message = "This product already has a signing key. Rotating it changes the key new licenses are signed with; existing licenses keep working only if your app also embeds the previous public key. Set rotate=true to proceed." });

            string pub;
            string priv;
            // A supplied private key takes precedence over generation. Any exception from deriving
            // the public half or wrapping the key becomes a 400.
            if (!string.IsNullOrWhiteSpace(req?.PrivateKeyPkcs8Base64))
            {
                // BYO: validate the supplied key parses (RSA PKCS#8), wrap it, derive the public half.
                try { pub = TenantSigning.PublicFromPrivate(req!.PrivateKeyPkcs8Base64); priv = TenantSigning.Protect(req.PrivateKeyPkcs8Base64, kek); }
                catch { return Results.BadRequest(new { message = "privateKeyPkcs8Base64 is not a valid PKCS#8 RSA private key." }); }
            }
            else
            {
                (pub, priv) = TenantSigning.Generate(kek);
            }

            // On rotation, keep the outgoing public key — append to PreviousSigningPublicKeysJson.
            if (rotating && !string.IsNullOrEmpty(p.SigningPublicKey))
            {
                // History is kept most recent first and without duplicates. If the stored list is
                // [B] and the current key is A, it becomes [A, B]. An existing list that already
                // contains A stays as it is.
                var prev = string.IsNullOrEmpty(p.PreviousSigningPublicKeysJson)
                    ? new List<string>()
                    : System.Text.Json.JsonSerializer.Deserialize<List<string>>(p.PreviousSigningPublicKeysJson) ?? new List<string>();
                if (!prev.Contains(p.SigningPublicKey))
                    prev.Insert(0, p.SigningPublicKey); // most-recent-first
                p.PreviousSigningPublicKeysJson = System.Text.Json.JsonSerializer.Serialize(prev);
            }

            // These fields are overwritten only after the outgoing public key has been copied into
            // history, because afterwards it is gone.
            p.SigningKeyEnc = priv;
            p.SigningPublicKey = pub;
            await db.SaveChangesAsync();
            await audit.RecordAsync(who, rotating ? "product.signing-key.rotate" : "product.signing-key.generate", slug, null, true);
            // The history is read back from the product so the response matches what was saved. On
            // a first generation the list is empty.
            var prev2 = string.IsNullOrEmpty(p.PreviousSigningPublicKeysJson)
                ? new List<string>()
                : System.Text.Json.JsonSerializer.Deserialize<List<string>>(p.PreviousSigningPublicKeysJson) ?? new List<string>();
            return Results.Ok(new { productId = slug, publicKey = pub, rotated = rotating, previousPublicKeys = prev2 });
        }

        /// <summary>
        /// Unlike the trial branch of RegisterProductAsync, this always overwrites all three trial
        /// fields. The slug is trimmed and lowercased before the lookup.
        /// </summary>
        internal static async Task<IResult> SetProductTrialAsync(HttpContext ctx, TeamService team, AuditService audit, ValvoriaDbContext db, string slug, ProductTrialRequest req)
        {
            var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
            if (deny is not null) return deny;
            slug = slug.Trim().ToLowerInvariant();
            var prod = await db.Products.IgnoreQueryFilters().FirstOrDefaultAsync(p => p.TenantId == who.TenantId && p.Slug == slug);
            if (prod is null) return Results.NotFound(new { message = UiMessages.Get("err.productNotFound") });
            // 0 days (or omitted) turns the trial off; a positive value enables it.
            prod.TrialDays = Math.Max(0, req.Days);
            // A blank or whitespace-only tier is stored as null. Any other tier is trimmed before
            // storing.
            prod.TrialTier = string.IsNullOrWhiteSpace(req.Tier) ? null : req.Tier.Trim();
            // As in RegisterProductAsync, seats that are missing or not positive default to 1.
            prod.TrialSeats = req.Seats is null or <= 0 ? 1 : req.Seats.Value;
            await db.SaveChangesAsync();
            await audit.RecordAsync(who, "product.trial", $"{slug} days={prod.TrialDays} tier={prod.TrialTier}", null, true);
            return Results.Ok(new { productId = slug, trialDays = prod.TrialDays, trialTier = prod.TrialTier, trialSeats = prod.TrialSeats });
        }
}
