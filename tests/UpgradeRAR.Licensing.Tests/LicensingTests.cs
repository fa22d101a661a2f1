/*
 * Tests the license signer and verifier and the update-manifest signature, all with one key pair
 * that LicenseSigner.GenerateKeyPair makes once for the class. The hand-built key shows the form
 * that keys take: "URAR1", the base64url JSON claims and the base64url signature, joined by dots.
 * The tampering and spelling tests change single parts of that form. Every key is issued at the
 * fixed Issued time and checked against an explicit clock, so results do not depend on when the
 * tests run.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using UpgradeRAR.Licensing;
using Xunit;

namespace UpgradeRAR.Licensing.Tests;

public class LicensingTests
{
    static readonly (string Private, string Public) Keys = LicenseSigner.GenerateKeyPair();
    static readonly DateTimeOffset Issued = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    static readonly UpdateManifest Manifest = new()
    {
        Edition = "Pro",
        Version = "1.1.10",
        Generation = 1,
        InstallerUrl = "https://downloads.example.com/setup.exe",
        InstallerSize = 1024,
        Sha256 = new string('a', 64),
        PublishedUtc = Issued
    };

    static string ProKey() => LicenseSigner.Create365DayProLicense(Keys.Private, "Ada", "Ada@Example.com ", Issued);

    [Fact]
    public void ProKeyVerifies()
    {
        var result = LicenseVerifier.Validate(ProKey(), Keys.Public, Issued.AddDays(1));

        Assert.True(result.IsValid);
        Assert.Equal(LicenseProducts.Pro, result.Claims!.Product);
        Assert.Equal("ada@example.com", result.Claims.CustomerEmail);
        Assert.Equal(Issued.AddDays(365), result.Claims.ExpiresUtc);
        Assert.False(result.Claims.IsPerpetual);
    }

    [Fact]
    public void StandardKeyVerifiesLongAfterIssue()
    {
        string key = LicenseSigner.CreateLifetimeStandardLicense(Keys.Private, "Ada", "ada@example.com", Issued, 1);

        var result = LicenseVerifier.Validate(key, Keys.Public, Issued.AddYears(50));

        Assert.True(result.IsValid);
        Assert.Equal(LicenseProducts.Standard, result.Claims!.Product);
        Assert.True(result.Claims.IsPerpetual);
        // A lifetime Standard key made for generation 1 reports updates through generation 3.
        Assert.Equal(3, result.Claims.UpdatesThroughGeneration);
    }

    [Fact]
    public void SignedManifestVerifies()
    {
        var signed = UpdateManifestSignature.Sign(Keys.Private, Manifest);

        Assert.True(UpdateManifestSignature.Verify(Keys.Public, signed));
        // A copy that differs from the signed manifest in one field must fail, so Verify checks
        // the fields themselves and not just the presence of a signature.
        Assert.False(UpdateManifestSignature.Verify(Keys.Public, signed with { Version = "1.1.11" }));
    }

    /// <summary>
    /// At -6 minutes the key is not yet active, but at -5 it is, so checks up to five minutes
    /// before issue pass. 365*24*60 = 525600 minutes is exactly 365 days: the key is valid at
    /// 525599 and expired at 525600.
    /// </summary>
    [Theory]
    [InlineData(-6, "not active yet")]
    [InlineData(-5, "is valid")]
    [InlineData(365 * 24 * 60 - 1, "is valid")]
    [InlineData(365 * 24 * 60, "expired")]
    public void ProKeyHoldsOnlyInsideItsDates(int minutesAfterIssue, string message)
    {
        var result = LicenseVerifier.Validate(ProKey(), Keys.Public, Issued.AddMinutes(minutesAfterIssue));

        Assert.Contains(message, result.Message);
        Assert.Equal(message == "is valid", result.IsValid);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void ChangedPayloadOrSignatureFails(int part)
    {
        string[] parts = ProKey().Split('.');
        // Character 20 of the payload (part 1) or signature (part 2) becomes 'A' or 'B', whichever
        // differs. The part stays valid base64url, so only the signature check can catch it.
        parts[part] = parts[part][..20] + (parts[part][20] == 'A' ? 'B' : 'A') + parts[part][21..];

        var result = LicenseVerifier.Validate(string.Join('.', parts), Keys.Public, Issued);

        Assert.False(result.IsValid);
        Assert.Contains("signature", result.Message);
    }

    /// <summary>
    /// A trailing "=", "URAR2", or a lowercase "urar1" in place of the first five characters must
    /// each be refused as a format error, before any signature check.
    /// </summary>
    [Theory]
    [InlineData("", "=")]
    [InlineData("URAR2", "")]
    [InlineData("urar1", "")]
    public void KeyWithAnotherSpellingIsRefused(string prefix, string suffix)
    {
        string key = ProKey();
        if (prefix != "") key = prefix + key[5..];

        var result = LicenseVerifier.Validate(key + suffix, Keys.Public, Issued);

        Assert.False(result.IsValid);
        Assert.Contains("format", result.Message);
    }

    /// <summary>
    /// Even with a valid signature, only the exact "UpgradeRAR-Pro" passes; the bare name and the
    /// lowercase spelling are refused.
    /// </summary>
    [Theory]
    [InlineData("UpgradeRAR-Pro", true)]
    [InlineData("UpgradeRAR", false)]
    [InlineData("upgraderar-pro", false)]
    public void OnlyUpgradeRarProductsAreAccepted(string product, bool valid)
    {
        // Built by hand as the format is documented: the signer only issues the two products.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(
            new LicenseClaims { LicenseId = "1", Product = product, CustomerName = "Ada", CustomerEmail = "ada@example.com", ExpiresUtc = Issued.AddDays(1) },
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(Keys.Private);
        // Web defaults give camelCase claim names; the valid case shows that the verifier takes
        // DER signatures and unpadded base64url.
        byte[] signature = ecdsa.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        string key = "URAR1." + Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signature);

        Assert.Equal(valid, LicenseVerifier.Validate(key, Keys.Public, Issued).IsValid);
    }

    /// <summary>
    /// Each case spoils one input (a blank name, an email without "@", a blank key), and both
    /// signer methods must name that parameter in the ArgumentException.
    /// </summary>
    [Theory]
    [InlineData(" ", "ada@example.com", false, "customerName")]
    [InlineData("Ada", "ada.example.com", false, "customerEmail")]
    [InlineData("Ada", "ada@example.com", true, "privateKeyPem")]
    public void SignerRefusesIncompleteCustomer(string name, string email, bool blankKey, string param)
    {
        string privateKey = blankKey ? " " : Keys.Private;

        Assert.Equal(param, Assert.Throws<ArgumentException>(() => LicenseSigner.Create365DayProLicense(privateKey, name, email, Issued)).ParamName);
        Assert.Equal(param, Assert.Throws<ArgumentException>(() => LicenseSigner.CreateLifetimeStandardLicense(privateKey, name, email, Issued, 1)).ParamName);
    }

    [Fact]
    public void StandardKeyNeedsGenerationFromOne() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => LicenseSigner.CreateLifetimeStandardLicense(Keys.Private, "Ada", "ada@example.com", Issued, 0));

    /// <summary>
    /// Each manifest differs from the valid one in one field: product, edition, a non-numeric
    /// version part, generation 0, a non-hex hash, or a plain http URL. Sign refuses each one.
    /// </summary>
    public static TheoryData<UpdateManifest> BadManifests => new()
    {
        Manifest with { Product = "Other" },
        Manifest with { Edition = "Home" },
        Manifest with { Version = "1.1.x" },
        Manifest with { Generation = 0 },
        Manifest with { Sha256 = new string('g', 64) },
        Manifest with { InstallerUrl = "http://downloads.example.com/setup.exe" }
    };

    [Theory]
    [MemberData(nameof(BadManifests))]
    public void BadManifestIsNotSigned(UpdateManifest manifest) =>
        Assert.Throws<InvalidDataException>(() => UpdateManifestSignature.Sign(Keys.Private, manifest));
}
