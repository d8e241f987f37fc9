/*
 * Builds signed licence JSON and SDK clients for tests, all tied to one issuer key pair, so a
 * licence from License verifies in a client from NewClient. Each client gets its own temp folder
 * for its licence, lease and state files, and a fixed fake machine.
 */
using Valvoria.Client;
using Valvoria.Licensing;
using Valvoria.NodeLock;
using Valvoria.Signing;

namespace Valvoria.Tests.Sdk;

/// <summary>One issuer key pair, signed documents and a client whose every path lies in a fresh temp folder.</summary>
internal static class SdkKit
{
    public const string Product = "acme-app";
    public static readonly SigningKeyPair Keys = LicenseSigner.GenerateKeyPair();

    public sealed class Machine(string guid) : IMachineComponents
    {
        public IReadOnlyList<KeyValuePair<string, string>> Collect() =>
            [new("machine-guid", guid), new("machine-name", "host"), new("os", "test:1")];
    }

    /// <summary>
    /// The document is signed first and then passed to after, so a test can change fields after
    /// signing. Expiry defaults to one year from now, written in the round-trip "O" format.
    /// </summary>
    public static string License(string id = "LIC-1", DateTime? expiry = null, string? product = Product,
        string? machineId = null, Action<LicenseDocument>? after = null)
    {
        var doc = new LicenseDocument
        {
            Licensee = "Ada Ltd", Tier = "enterprise", Product = product, LicenseId = id, MachineId = machineId,
            ExpiryUtc = (expiry ?? DateTime.UtcNow.AddYears(1)).ToString("O"),
            Entitlements = new() { ["sso"] = "true", ["seats"] = "5" },
        };
        LicenseSigner.Sign(doc, Keys.PrivateKeyPkcs8Base64);
        after?.Invoke(doc);
        return doc.ToJson();
    }

    public static ValvoriaClient NewClient(Action<ValvoriaOptions>? set = null)
    {
        var dir = Directory.CreateTempSubdirectory("valvoria-sdk-").FullName;
        // The variable name is random for each client, so no variable left in the process by
        // another test is read under it.
        var o = new ValvoriaOptions
        {
            Product = Product, PublicKeyBase64 = Keys.PublicKeyBase64, EnvVarName = "VALVORIA_TEST_" + Guid.NewGuid().ToString("N"),
            DefaultLicensePath = Path.Combine(dir, "license.json"), LeaseCachePath = Path.Combine(dir, "lease.json"),
            LocalStatePath = Path.Combine(dir, "state.json"), MachineComponents = new Machine("guid-1"),
            CoverageBuild = Valvoria.Coverage.CoverageBuildInfo.None,
        };
        set?.Invoke(o);
        return ValvoriaClient.Initialize(o);
    }
}
