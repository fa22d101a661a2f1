/*
 * Exercises the signing library end to end with a key pair made for this run. Two licenses are
 * issued and checked through Show. An update manifest is then signed and verified twice: once as
 * issued and once with its installer size changed.
 */
using UpgradeRAR.Licensing;

// A fresh key pair for this run only; nothing is written to disk.
var (privateKey, publicKey) = LicenseSigner.GenerateKeyPair();
var now = DateTimeOffset.UtcNow;

Show("Pro", LicenseSigner.Create365DayProLicense(privateKey, "Ada Lovelace", "ada@example.com", now));
Show("Standard", LicenseSigner.CreateLifetimeStandardLicense(privateKey, "Alan Turing", "alan@example.com", now, 1));

var manifest = UpdateManifestSignature.Sign(privateKey, new UpdateManifest
{
    Edition = "Pro",
    Version = "1.1.10",
    Generation = 1,
    InstallerUrl = "https://downloads.example.com/UpgradeRAR-1.1.10-setup.exe",
    InstallerSize = 52_428_800,
    Sha256 = new string('A', 64),
    PublishedUtc = now,
    ReleaseNotes = "Example release."
});
Console.WriteLine($"Manifest {manifest.Version} signature: {manifest.Signature}");
Console.WriteLine($"  Verify: {UpdateManifestSignature.Verify(publicKey, manifest)}");
// The with expression copies the manifest with only InstallerSize changed and keeps the original
// Signature, so this call checks that signature against different content.
Console.WriteLine($"  Verify with a changed size: {UpdateManifestSignature.Verify(publicKey, manifest with { InstallerSize = 1 })}");

// Validates with the publicKey and now captured from the top-level statements, so each key is
// checked at the same instant that was passed to the call that created it.
void Show(string label, string key)
{
    var result = LicenseVerifier.Validate(key, publicKey, now);
    var claims = result.Claims!;
    Console.WriteLine($"{label} key: {key}");
    Console.WriteLine($"  IsValid: {result.IsValid} ({result.Message})");
    Console.WriteLine($"  Product: {claims.Product}");
    Console.WriteLine($"  Customer: {claims.CustomerName} <{claims.CustomerEmail}>");
    Console.WriteLine(claims.IsPerpetual ? "  Expires: never (perpetual)" : $"  Expires: {claims.ExpiresUtc:yyyy-MM-dd}");
    Console.WriteLine($"  Updates through generation: {claims.UpdatesThroughGeneration}");
}
