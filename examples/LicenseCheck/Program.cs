// Minimal licence check for an app built on the Valvoria SDK.
// Usage: LicenseCheck <license.json> [serviceUrl licenseKey]
using Valvoria.Client;
using Valvoria.Licensing;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: LicenseCheck <license.json> [serviceUrl licenseKey]");
    return 2;
}

var client = ValvoriaClient.Initialize(new ValvoriaOptions
{
    Product = "my-product",                          // the product your licences are issued for
    PublicKeyBase64 = Environment.GetEnvironmentVariable("VALVORIA_PUBLIC_KEY") ?? "<embed your issuer public key here>",
    LicenseFilePath = args[0],
    ServiceUrl = args.Length > 1 ? args[1] : null,
});

var info = client.Validate();
Print("offline", info);

if (args.Length > 2)
{
    // Online activation: the service counts the seat and returns a signed lease, cached for offline use.
    info = await client.ActivateAsync(args[2]);
    Print("activate", info);
}

return info.IsValid ? 0 : 1;

static void Print(string step, LicenseInfo i) =>
    Console.WriteLine(i.IsValid
        ? $"{step}: valid, {i.Edition} edition for {i.Licensee}, expires {i.ExpiryUtc?.ToString("yyyy-MM-dd") ?? "never"}"
        : $"{step}: {i.Status} - {i.Message}");
