/*
 * Drives the licensing client end to end with documents signed by the test key pair and checked
 * against its public key. Each test builds fresh clients through NewClient and varies one option
 * at a time: license source, machine components or revocation list. It then asserts the status
 * that the validator's order of checks predicts. Together the tests cover reading a license from a
 * string, a file and an environment variable, and the tampered, expired and foreign cases. They
 * also cover machine binding, lease expiry, revocation, and coverage by version and date.
 */
using Valvoria.Client;
using Valvoria.Coverage;
using Valvoria.Crypto;
using Valvoria.Licensing;
using Valvoria.NodeLock;
using Valvoria.Signing;
using static Valvoria.Tests.Sdk.SdkKit;

namespace Valvoria.Tests.Sdk;

public class ClientTests
{
    [Fact]
    public void SignedLicense_FromString_File_AndEnvironment_IsValid()
    {
        var json = License();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "l.json");
        File.WriteAllText(file, json);
        // A fresh variable name per run keeps this value from colliding with any other variable in
        // the process.
        var env = "VALVORIA_TEST_" + Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable(env, json);

        // The same JSON is fed through all three sources, so each client must report identical
        // results.
        foreach (var client in new[] { NewClient(o => o.LicenseString = json), NewClient(o => o.LicenseFilePath = file), NewClient(o => o.EnvVarName = env) })
        {
            var info = client.Validate();
            Assert.True(info.IsValid, info.Message);
            Assert.Equal("Ada Ltd", info.Licensee);
            Assert.Equal(Edition.Enterprise, client.Edition);
            Assert.True(client.IsEnabled("sso"));
            // "audit" is expected to read as disabled, while "seats" returns its signed count of
            // 5.
            Assert.False(client.IsEnabled("audit"));
            Assert.Equal(5, client.GetLimit("seats"));
        }
    }

    [Fact]
    public void ExpiredTamperedOrForeignLicense_IsNotValid()
    {
        Assert.Equal(LicenseStatus.Expired, NewClient(o => o.LicenseString = License(expiry: DateTime.UtcNow.AddDays(-1))).Validate().Status);
        // The seat count is changed after signing, so no candidate payload matches the signature
        // and the status is SignatureInvalid rather than a raised limit.
        var tampered = NewClient(o => o.LicenseString = License(after: d => d.Entitlements!["seats"] = "500")).Validate();
        Assert.Equal(LicenseStatus.SignatureInvalid, tampered.Status);
        // Only IsValid is checked here; the validator itself reports a foreign product as
        // NoLicense.
        Assert.False(NewClient(o => o.LicenseString = License(product: "other-app")).Validate().IsValid);
    }

    [Fact]
    public void MachineBoundLicense_ValidatesOnlyOnItsMachine()
    {
        var json = License(machineId: MachineFingerprint.Current(new Machine("guid-1")).ToBoundString());
        // This client sets no components, yet the test expects the license to pass, so the
        // client's default components have to match the guid-1 fingerprint within tolerance.
        Assert.True(NewClient(o => o.LicenseString = json).Validate().IsValid);
        var other = NewClient(o => { o.LicenseString = json; o.MachineComponents = new Machine("guid-2"); }).Validate();
        Assert.Equal(LicenseStatus.MachineMismatch, other.Status);
    }

    [Fact]
    public void OfflineLease_ImportsWhenFresh_AndIsRefusedPastItsEnd()
    {
        var machine = MachineFingerprint.Current(new Machine("guid-1")).ToBoundString();
        string Lease(DateTime now) => LeaseSigner.Issue("LIC-7", machine, Product, "Ada Ltd", "pro", null!, 7,
            Keys.PrivateKeyPkcs8Base64, now, new() { ["sso"] = "true" }).ToJson();

        var client = NewClient();
        Assert.True(client.ImportOfflineLease(Lease(DateTime.UtcNow)).IsValid);
        Assert.True(client.IsEnabled("sso"));                       // later Validate() reads the cached lease

        var stale = Lease(DateTime.UtcNow.AddDays(-30));
        // Importing the stale lease throws, while LeaseValidator on the same lease returns Expired
        // with a message; the test checks both paths.
        var ex = Assert.Throws<InvalidOperationException>(() => NewClient().ImportOfflineLease(stale));
        Assert.Contains("Expired", ex.Message);
        using var key = RsaPublicKey.FromSubjectPublicKeyInfoBase64(Keys.PublicKeyBase64);
        var info = LeaseValidator.Validate(LeaseDocument.Parse(stale), key, new() { MachineComponents = new Machine("guid-1") });
        Assert.Equal(LicenseStatus.Expired, info.Status);
        Assert.StartsWith("The offline lease has expired", info.Message);
    }

    [Fact]
    public void SignedRevocationList_RefusesTheLicense()
    {
        var list = RevocationListSigner.Issue(Product, ["LIC-9"], Keys.PrivateKeyPkcs8Base64, DateTime.UtcNow).ToJson();
        // Revocation matches on the exact license id: LIC-9 is listed and refused, while LIC-8
        // validates against the same list.
        Assert.Equal(LicenseStatus.Revoked, NewClient(o => { o.LicenseString = License("LIC-9"); o.RevocationListJson = list; }).Validate().Status);
        Assert.True(NewClient(o => { o.LicenseString = License("LIC-8"); o.RevocationListJson = list; }).Validate().IsValid);
    }

    [Fact]
    public void ImportedCoverageBlock_AnswersInsideAndOutsideTheGrants()
    {
        // The grant covers versions from 2.0.0 up to 3.0.0, and dates from an open start up to the
        // end of its single interval.
        var grant = new Grant(new VersionRange(SemVer.Parse("2.0.0"), SemVer.Parse("3.0.0")),
            [new DateInterval(null, new CalendarDate(2026, 12, 31))], null, GrantReason.Purchase, null, recognised: true);
        var block = CoverageBlockSigner.Sign(1, CoverageMode.Enforced, false, "LIC-C", Product, DateTime.UtcNow, [grant], Keys.PrivateKeyPkcs8Base64);
        var client = NewClient(o => o.LicenseString = License("LIC-C"));

        Assert.True(client.ImportCoverageBlock(block).Ok);
        Assert.True(client.GetCoverage().Available);
        Assert.True(client.IsCovered("2.5.0", "2026-06-01"));
        // The test expects 3.0.0 to fall outside, so the range's upper bound is exclusive.
        Assert.False(client.IsCovered("3.0.0", "2026-06-01"));
        // The version is inside the range but the date is past the interval's end, so the build is
        // not covered.
        Assert.False(client.IsCovered("2.5.0", "2027-01-01"));
        // Parse returns a nullable SemVer, hence the !.Value. Decide exposes the reason that
        // IsCovered reduces to a bool, here WindowLapsed.
        var lapsed = client.GetCoverage().Decide(SemVer.Parse("2.5.0")!.Value, new CalendarDate(2027, 1, 1));
        Assert.Equal(NotCoveredReason.WindowLapsed, lapsed.Reason);
    }
}
