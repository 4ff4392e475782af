using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NortaNo.Windows.Core.Licensing;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace NortaNo.Windows.Tests.Core;

public sealed class LicensingTests : IDisposable
{
    private const string DeviceId = "device-1";
    private readonly string directory = Path.Combine(Path.GetTempPath(), "nortano-tests-" + Guid.NewGuid().ToString("N"));
    private readonly DevelopmentLicenseAuthority authority;

    public LicensingTests()
    {
        authority = new DevelopmentLicenseAuthority(Path.Combine(directory, "dev.key"), new DpapiLicenseSecretProtector());
    }

    public void Dispose()
    {
        if (Directory.Exists(directory))
            Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public void DevelopmentLicencesVerifyOnlyWhenEnabled()
    {
        var trustStore = new PlainFileLicenseTrustStore(Path.Combine(directory, "trust.json"));
        var signed = authority.Sign(License(DeviceId, DateTimeOffset.UtcNow.AddDays(30)));

        Assert.True(LicenseVerifiers.Create(trustStore, authority, developmentLicensesEnabled: true).Verify(signed));
        Assert.False(LicenseVerifiers.Create(trustStore, authority, developmentLicensesEnabled: false).Verify(signed));
        Assert.False(DevelopmentLicensing.IsEnabled);
    }

    [Fact]
    public void ValidatorGivesEachState()
    {
        var validator = new NortaNoLicenseValidator(authority, new FixedDevice(), new FixedClock());

        Assert.Equal(NortaNoLicenseState.Unlicensed, validator.Validate(null).State);
        Assert.Equal(NortaNoLicenseState.InvalidDevice, validator.Validate(authority.Sign(License("other", FixedClock.Now.AddDays(1)))).State);
        Assert.Equal(NortaNoLicenseState.Expired, validator.Validate(authority.Sign(License(DeviceId, FixedClock.Now))).State);
        var activated = validator.Validate(authority.Sign(License(DeviceId, FixedClock.Now.AddDays(1))));
        Assert.Equal(NortaNoLicenseState.Active, activated.State);
        Assert.True(activated.IsAccessAllowed);

        var tampered = authority.Sign(License(DeviceId, FixedClock.Now.AddDays(1))) with { PayloadJson = "{}" };
        Assert.Equal("The saved NortaNo Windows license could not be verified.", validator.Validate(tampered).Message);
    }

    [Fact]
    public void StoresRoundTripOnDisk()
    {
        var signed = authority.Sign(License(DeviceId, FixedClock.Now));
        var store = new ProtectedFileLicenseStore(Path.Combine(directory, "license.bin"), new DpapiLicenseSecretProtector());
        store.Save(signed);
        Assert.Equal(signed, store.Load());
        Assert.DoesNotContain(DeviceId, Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(directory, "license.bin"))));
        store.Clear();
        Assert.Null(store.Load());

        var trust = new NortaNoLicenseTrust("PEM", "key-1", "RS256");
        var trustStore = new PlainFileLicenseTrustStore(Path.Combine(directory, "trust.json"));
        trustStore.Save(trust);
        Assert.Equal(trust, trustStore.Load());
        File.WriteAllText(Path.Combine(directory, "trust.json"), "not json");
        Assert.Null(trustStore.Load());
    }

    [Fact]
    public void RsaVerifierAcceptsOnlyItsOwnKey()
    {
        using var rsa = RSA.Create(2048);
        using var otherRsa = RSA.Create(2048);
        var payload = JsonSerializer.Serialize(License(DeviceId, FixedClock.Now), NortaNoLicenseJson.Options);
        var verifier = new RsaLicenseSignatureVerifier(PublicPem(rsa), "key-1");

        Assert.True(verifier.Verify(Sign(rsa, payload)));
        Assert.False(verifier.Verify(Sign(otherRsa, payload)));
        Assert.False(verifier.Verify(Sign(rsa, payload) with { KeyId = "key-2" }));
        Assert.False(new RsaLicenseSignatureVerifier("not a key", "key-1").Verify(Sign(rsa, payload)));

        var trustStore = new PlainFileLicenseTrustStore(Path.Combine(directory, "trust.json"));
        trustStore.Save(new NortaNoLicenseTrust(PublicPem(rsa), "key-1", "RS256"));
        Assert.True(new StoredRsaLicenseSignatureVerifier(trustStore).Verify(Sign(rsa, payload)));
    }

    [Fact]
    public void PairingCodeHasTwoGroupsOfThreeDigits()
    {
        Assert.Matches(new Regex(@"^\d{3}-\d{3}$"), new SecurePairingCodeGenerator().GenerateCode());
    }

    private static SignedNortaNoLicense Sign(RSA rsa, string payload) =>
        new(payload, Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)), "RS256", "key-1");

    private static string PublicPem(RSA rsa)
    {
        using var writer = new StringWriter();
        var pem = new PemWriter(writer);
        pem.WriteObject(DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false)));
        pem.Writer.Flush();
        return writer.ToString();
    }

    private static NortaNoLicense License(string deviceId, DateTimeOffset expiresAt) =>
        new(1, "licence-1", "subject-1", NortaNoLicensePlan.PersonalAnnual, deviceId, expiresAt.AddDays(-365), expiresAt, [NortaNoLicenseFeature.Typing]);

    private sealed class FixedDevice : IDeviceIdentityProvider
    {
        public string GetDeviceId() => DeviceId;
    }

    private sealed class FixedClock : ISystemClock
    {
        public static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

        public DateTimeOffset UtcNow => Now;
    }
}
