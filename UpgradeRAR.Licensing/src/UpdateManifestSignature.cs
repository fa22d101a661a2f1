/*
 * Signs and verifies update manifests with ECDSA over SHA-256, using keys given as PEM text. Both
 * paths first check the manifest's fields, then rebuild the same byte payload from them, so a
 * signature only holds if every covered field matches. Sign returns a copy carrying the Base64 DER
 * signature. Verify turns any failure into false instead of throwing, whether it comes from
 * validation, key import or decoding.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace UpgradeRAR.Licensing;

public static class UpdateManifestSignature
{
    public static UpdateManifest Sign(string privateKeyPem, UpdateManifest manifest)
    {
        ValidateFields(manifest);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        var payload = GetPayload(manifest);
        var signature = ecdsa.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The with expression leaves the passed manifest unchanged.
        return manifest with { Signature = Convert.ToBase64String(signature) };
    }

    public static bool Verify(string publicKeyPem, UpdateManifest manifest)
    {
        try
        {
            ValidateFields(manifest);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            return ecdsa.VerifyData(
                GetPayload(manifest),
                Convert.FromBase64String(manifest.Signature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            // A malformed Signature makes Convert.FromBase64String throw, which ends up here
            // rather than reaching callers.
            return false;
        }
    }

    private static byte[] GetPayload(UpdateManifest manifest)
    {
        var notesText = manifest.ReleaseNotes ?? string.Empty;
        // Base64 output contains no newline, so multi-line notes cannot shift the
        // newline-separated field boundaries. Null notes sign the same as empty notes.
        var notes = Convert.ToBase64String(Encoding.UTF8.GetBytes(notesText));
        // Changing field order or formatting invalidates all existing signatures. The hash is
        // uppercased, so hex case does not matter. The time is normalised to UTC round-trip text.
        var payloadText = string.Join('\n',
            manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            manifest.Product,
            manifest.Edition,
            manifest.Version,
            manifest.Generation.ToString(CultureInfo.InvariantCulture),
            manifest.InstallerUrl,
            manifest.InstallerSize.ToString(CultureInfo.InvariantCulture),
            manifest.Sha256.ToUpperInvariant(),
            manifest.PublishedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            notes);
        return Encoding.UTF8.GetBytes(payloadText);
    }

    private static void ValidateFields(UpdateManifest manifest)
    {
        if (manifest.SchemaVersion != 1 || manifest.Product != "UpgradeRAR")
            throw new InvalidDataException("Invalid update manifest schema.");
        if (manifest.Edition is not ("Pro" or "Standard"))
            throw new InvalidDataException("Invalid update edition.");
        if (!Version.TryParse(manifest.Version, out _))
            throw new InvalidDataException("Invalid update version.");
        if (manifest.Generation < 1 || manifest.InstallerSize < 1)
            throw new InvalidDataException("Invalid update generation or size.");
        // Exactly 64 hex digits, in either case.
        if (manifest.Sha256.Length != 64 || manifest.Sha256.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException("Invalid update SHA-256.");
        if (!Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var installerUrl) || installerUrl.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("The update installer URL must use HTTPS.");
    }
}
