// Serves two customer-facing endpoints backed by the licence database. The portal GET finds the
// caller's email through AuthenticateCustomer and lists every licence registered to that address,
// with seat usage, a computed status and each activation's machine details. The trial POST filters
// out bots, refuses a second trial for the same email, picks a trial length, saves a one-seat
// trial licence, and then builds emails from that saved licence. Those emails include optional
// integration tests fetched over HTTP, training paths and articles. Every extra lookup and every
// send is wrapped so that a failure leaves the licence saved and the request still succeeding.
app.MapGet("/v1/portal/licenses", async (HttpContext ctx, ValvoriaDbContext db) =>
{
    // The email returned here is the only filter on the query below, so a caller sees only
    // licences whose ContactEmail matches exactly.
    var (authorized, email) = AuthenticateCustomer(ctx, db);
    if (!authorized) return Results.Unauthorized();

    // Captured once so every row is judged against the same instant. A licence with ExpiryUtc
    // equal to or before now reads "expired" unless it is revoked, since revoked takes precedence;
    // no expiry means "active".
    var now = DateTime.UtcNow;
    var licenses = await db.Licenses
        .Where(l => l.ContactEmail == email)
        .Select(l => new
        {
            l.Id,
            l.Product,
            l.Tier,
            l.Seats,
            used = l.Activations.Count,
            expiryUtc = l.ExpiryUtc.HasValue ? l.ExpiryUtc.Value.ToString("O") : null,
            l.Revoked,
            status = l.Revoked ? "revoked" : (l.ExpiryUtc.HasValue && l.ExpiryUtc.Value <= now ? "expired" : "active"),
            activations = l.Activations.Select(a => new
            {
                a.MachineId,
                activatedAt = a.FirstSeen.ToString("O"),
                a.Hostname,
                a.Os,
                lastSeen = a.LastSeen.ToString("O"),
                a.Offline
            }).ToList()
        })
        .ToListAsync();
    // The projection is returned as is: an empty list for a customer with no licences, never a
    // 404.
    return Results.Ok(licenses);
});

app.MapPost("/v1/request-trial", async (TrialRequest req, HttpContext ctx, ValvoriaDbContext db, BrandConfig brand, Valvoria.IssuingService.Services.NotificationService notify) =>
{
    // Email is the only required field, because it keys both the duplicate-trial check and the
    // customer email.
    if (string.IsNullOrWhiteSpace(req.email)) return Results.BadRequest(new { error = "email required" });

    // Honeypot check — bots fill hidden fields, humans don't
    if (!string.IsNullOrEmpty(req.companyWebsite))
        return Results.Ok(new { success = false, message = "Please try again." });

    // Time-based bot check — reject forms submitted in under 3 seconds
    if (req.formTimestamp > 0)
    {
        // formTimestamp is in Unix milliseconds and the check runs only when it is positive. A
        // form stamped 2000 ms ago gives 2000 < 3000 and is rejected with the same neutral 200
        // reply as the honeypot.
        var elapsedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - req.formTimestamp;
        if (elapsedMs < 3000)
            return Results.Ok(new { success = false, message = "Please try again." });
    }

    // Check if this email already has a trial
    var existing = await db.Licenses.FirstOrDefaultAsync(l => l.ContactEmail == req.email && l.Tier == "trial");
    // Only a licence with Tier "trial" and this exact email counts as existing. Staff are notified
    // through the fire-and-forget call, and no new licence is created.
    if (existing != null)
    {
        var tsk = EmailTemplates.BuildTrialExists(req.email, brand);
        _ = notify.NotifyAsync("email_trial_request", tsk.Subject, tsk.Html);
        return Results.Ok(new { success = false, message = "A trial already exists for this email address." });
    }

    // Auto-pick the only product if product field is empty and brand has just one
    var productId = req.product;
    // The fill-in happens only when exactly one product exists. With none or several, productId
    // stays empty and the licence is saved with Product "".
    if (string.IsNullOrWhiteSpace(productId))
    {
        var allProducts = await db.Products.ToListAsync();
        if (allProducts.Count == 1) productId = allProducts[0].ProductId;
    }

    // Get trial config: DB product first, config.TrialPeriods as fallback
    var configuredDays = 30;
    DateTime? configuredExpiry = null;
    // Precedence is a product row's TrialExpires, then its TrialDays, then the brand's
    // TrialPeriods entry, then 30 days. For example, TrialDays 14 with no TrialExpires gives now +
    // 14 days, while a set TrialExpires overrides the day count.
    if (!string.IsNullOrEmpty(productId))
    {
        var dbProduct = await db.Products.FirstOrDefaultAsync(p => p.ProductId == productId);
        if (dbProduct != null)
        {
            configuredDays = dbProduct.TrialDays;
            configuredExpiry = dbProduct.TrialExpires;
        }
        else if (brand.TrialPeriods != null && brand.TrialPeriods.TryGetValue(productId, out var days))
        {
            configuredDays = days;
        }
    }

    // Create trial license
    var now = DateTime.UtcNow;
    // License.Id and PublicCode are not set here. Both are read by okUrl and the email templates
    // only after SaveChangesAsync.
    var license = new License
    {
        Product = productId ?? "",
        Tier = "trial",
        Seats = 1,
        IssuedAt = now,
        ExpiryUtc = configuredExpiry ?? now.AddDays(configuredDays),
        CustomerName = req.name ?? "",
        ContactEmail = req.email,
        ContactPhone = req.phone ?? "",
        Department = req.department ?? "",
        Notes = req.reason ?? "",
        CompanyWebsite = req.companyWebsite ?? ""
    };

    db.Licenses.Add(license);
    await db.SaveChangesAsync();


    // Send email via Brevo with the public code and copy button
    var proxyUrl = brand.ProxyUrl ?? $"https://{brand.Domain}/proxy/licence-server";
    var brevoKey = brand.Brevo?.ApiKey;
    var recipientName = !string.IsNullOrWhiteSpace(req.name) ? req.name : req.email;
    var okPath = brand.KeyPageUrl ?? "/ok";
    var okUrl = $"https://{brand.Domain}{okPath}?client_id={license.Id}";

    // Look up product description and key logo
    var product = await db.Products.FirstOrDefaultAsync(p => p.ProductId == license.Product);
    var productDescription = product?.Description ?? "";
    // The logo falls back from the product's KeyLogo to the brand logo to "". If no product row
    // matches, the description is also "".
    var keyLogo = product?.KeyLogo ?? brand.LogoUrl ?? "";

    // Get integration tests for the product
    var testUrl = $"{proxyUrl}/products/{Uri.EscapeDataString(license.Product)}/integration-tests";
    var testHtml = "";
    try
    {
        // The 5-second timeout bounds the delay this optional fetch adds to the request. Timeouts,
        // non-success codes, non-array JSON and parse errors all leave testHtml empty.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var resp = await http.GetAsync(testUrl);
        if (resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            // The body is expected to be a JSON array of objects, and a missing property becomes
            // "". Input and expected text are HTML-encoded before going inside the pre blocks.
            var tests = System.Text.Json.JsonSerializer.Deserialize<List<JsonElement>>(body);
            if (tests != null && tests.Count > 0)
            {
                testHtml = $"<p style=\"margin: 24px 0 8px; font-size: 16px; font-weight: 600; color: #333;\">Integration Tests</p>";
                foreach (var t in tests)
                {
                    var name = t.TryGetProperty("name", out var n) ? n.GetString() : "";
                    var desc = t.TryGetProperty("description", out var d) ? d.GetString() : "";
                    var input = t.TryGetProperty("input", out var i) ? i.GetString() : "";
                    var expected = t.TryGetProperty("expected", out var e) ? e.GetString() : "";
                    testHtml += $"<p style=\"margin: 12px 0 4px; font-size: 14px; font-weight: 600; color: #444;\">{name}</p>";
                    if (!string.IsNullOrEmpty(desc)) testHtml += $"<p style=\"margin: 0 0 8px; font-size: 14px; color: #666;\">{desc}</p>";
                    if (!string.IsNullOrEmpty(input)) testHtml += $"<p style=\"margin: 0 0 4px; font-size: 12px; color: #999;\">Input:</p><pre style=\"margin: 0 0 8px; padding: 8px 12px; background: #1a1a2e; color: #e0e0e0; font-size: 13px; font-family: 'SF Mono', Menlo, monospace; border-radius: 6px; overflow-x: auto;\">{System.Net.WebUtility.HtmlEncode(input)}</pre>";
                    if (!string.IsNullOrEmpty(expected)) testHtml += $"<p style=\"margin: 0 0 4px; font-size: 12px; color: #999;\">Expected output:</p><pre style=\"margin: 0; padding: 8px 12px; background: #1a1a2e; color: #a0f0a0; font-size: 13px; font-family: 'SF Mono', Menlo, monospace; border-radius: 6px; overflow-x: auto;\">{System.Net.WebUtility.HtmlEncode(expected)}</pre>";
                }
            }
        }
    }
    catch { }

    // Look up training paths and recent articles
    var trainingList = "";
    var articlesList = "";
    try
    {
        // Builds up to three training links by SortOrder, then up to three published articles,
        // newest first. If the article query throws, the training list already built is kept.
        trainingList = await db.TrainingPaths
            .Where(t => t.ProductId == license.Product)
            .OrderBy(t => t.SortOrder).Take(3)
            .Select(t => $"<li style=\"margin: 6px 0;\"><a href=\"https://{brand.Domain}/training/{t.Slug}\" style=\"color: #1a73e8; text-decoration: none;\">{System.Net.WebUtility.HtmlEncode(t.Name)}</a></li>")
            .ToListAsync().ContinueWith(t => string.Join("", t.Result));

        articlesList = await db.NewsArticles
            .Where(a => a.ProductId == license.Product && a.Status == "published")
            .OrderByDescending(a => a.PublishedAt).Take(3)
            .Select(a => $"<li style=\"margin: 6px 0;\"><a href=\"https://{brand.Domain}/articles/{a.Slug}\" style=\"color: #1a73e8; text-decoration: none;\">{System.Net.WebUtility.HtmlEncode(a.Title)}</a></li>")
            .ToListAsync().ContinueWith(t => string.Join("", t.Result));
    }
    catch { }

    // The customer email is attempted only when an API key is configured. The response status is
    // not checked, and any exception is swallowed, so the endpoint reports success either way.
    if (!string.IsNullOrEmpty(brevoKey))
    {
        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Add("api-key", brevoKey);

            // Sender and reply-to addresses are derived from brand.Domain, and the display name
            // falls back to the domain when the brand has no Name.
            var senderEmail = $"trial@{brand.Domain}";
            var senderName = brand.Name ?? brand.Domain;
            var footerLinks = brand.FooterLinks ?? new List<FooterLink>();
            var helpGuideUrl = brand.Help?.GuideUrl ?? $"https://{brand.Domain}/help";

            var trialTemplate = EmailTemplates.BuildTrial(
                brand, license.Product, productDescription, keyLogo, license.PublicCode, okUrl, helpGuideUrl,
                footerLinks, testHtml, trainingList, articlesList);

            var brevoJson = JsonSerializer.Serialize(new {
                sender = new { name = senderName, email = senderEmail },
                to = new[] { new { email = req.email, name = recipientName } },
                replyTo = new { email = $"support@{brand.Domain}", name = brand.Name },
                subject = trialTemplate.Subject,
                htmlContent = trialTemplate.Html
            });
            await http.PostAsync("https://api.brevo.com/v3/smtp/email",
                new StringContent(brevoJson, Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    // Notify staff that a new trial request arrived (fire-and-forget)
    var tn = EmailTemplates.BuildTrialNotify(
        brand, req.name, req.email, req.phone ?? "", req.department ?? "",
        license.Product, license.PublicCode, okUrl);
    // The staff notice goes out whether or not the customer email was sent, and it is not awaited.
    _ = notify.NotifyAsync("email_trial_request", tn.Subject, tn.Html);

    // expiryUtc echoes the date chosen above so the form can display when the trial ends.
    return Results.Ok(new { success = true, message = "Check your email for your product instructions and license key.", expiryUtc = license.ExpiryUtc });
});
