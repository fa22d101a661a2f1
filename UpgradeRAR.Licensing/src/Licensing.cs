/*
 * Issues and checks signed license keys. LicenseSigner fills a LicenseClaims record, serializes it
 * to JSON and signs those bytes with ECDSA over SHA-256. LicenseToken then packs the payload and
 * the signature into one dotted Base64Url string. LicenseVerifier runs the same path backwards: it
 * parses the token and verifies the signature with the public key before reading any claim. Only
 * then does it deserialize the JSON and check the version, product, customer fields and time
 * window.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace UpgradeRAR.Licensing;

/// <summary>
/// Claim set carried as the signed JSON payload, with camelCase names under the web defaults; any
/// property missing from parsed JSON keeps the initializer value shown here.
/// </summary>
public sealed record LicenseClaims
{
    public int SchemaVersion { get; init; } = 2;

    public string LicenseId { get; init; } = "";

    public string Product { get; init; } = "UpgradeRAR-Pro";

    public string CustomerName { get; init; } = "";

    public string CustomerEmail { get; init; } = "";

    public int Seats { get; init; } = 1;

    public DateTimeOffset IssuedUtc { get; init; }

    public DateTimeOffset NotBeforeUtc { get; init; }

    public DateTimeOffset ExpiresUtc { get; init; }

    /// <summary>
    /// When true, LicenseVerifier skips the expiry check entirely, so ExpiresUtc no longer matters.
    /// </summary>
    public bool IsPerpetual { get; init; }

    public int PurchaseGeneration { get; init; }

    public int IncludedUpdates { get; init; }

    /// <summary>
    /// Set by CreateLifetimeStandardLicense to PurchaseGeneration plus IncludedUpdates, e.g.
    /// generation 3 gives 3 + 2 = 5.
    /// </summary>
    public int UpdatesThroughGeneration { get; init; }
}

public static class LicenseSigner
{
    public const int StandardIncludedUpdates = 2;

    /// <summary>
    /// Returns PEM text: the PKCS#8 private key is what Sign imports, and the SubjectPublicKeyInfo
    /// public key is what Validate imports.
    /// </summary>
    public static (string PrivateKeyPem, string PublicKeyPem) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }

    public static string Create365DayProLicense(
        string privateKeyPem,
        string customerName,
        string customerEmail,
        DateTimeOffset issuedUtc)
    {
        if (string.IsNullOrWhiteSpace(customerName)) throw new ArgumentException("Customer name is required.", nameof(customerName));
        if (string.IsNullOrWhiteSpace(customerEmail) || !customerEmail.Contains('@')) throw new ArgumentException("A valid customer email is required.", nameof(customerEmail));
        if (string.IsNullOrWhiteSpace(privateKeyPem)) throw new ArgumentException("The private signing key is required.", nameof(privateKeyPem));

        var claims = new LicenseClaims
        {
            SchemaVersion = 2,
            LicenseId = Guid.NewGuid().ToString("D"),
            Product = "UpgradeRAR-Pro",
            CustomerName = customerName.Trim(),
            CustomerEmail = customerEmail.Trim().ToLowerInvariant(),
            Seats = 1,
            IssuedUtc = issuedUtc.ToUniversalTime(),
            NotBeforeUtc = issuedUtc.ToUniversalTime().AddMinutes(-5),
            ExpiresUtc = issuedUtc.ToUniversalTime().AddDays(365),
            IsPerpetual = false
        };

        return Sign(privateKeyPem, claims);
    }

    public static string CreateLifetimeStandardLicense(
        string privateKeyPem,
        string customerName,
        string customerEmail,
        DateTimeOffset issuedUtc,
        int purchaseGeneration)
    {
        ValidateCustomer(privateKeyPem, customerName, customerEmail);
        // Generation 0 or negative is rejected before any claims are built.
        if (purchaseGeneration < 1) throw new ArgumentOutOfRangeException(nameof(purchaseGeneration));

        var claims = new LicenseClaims
        {
            SchemaVersion = 2,
            LicenseId = Guid.NewGuid().ToString("D"),
            Product = "UpgradeRAR-Standard",
            CustomerName = customerName.Trim(),
            CustomerEmail = customerEmail.Trim().ToLowerInvariant(),
            Seats = 1,
            IssuedUtc = issuedUtc.ToUniversalTime(),
            NotBeforeUtc = issuedUtc.ToUniversalTime().AddMinutes(-5),
            ExpiresUtc = DateTimeOffset.MaxValue,
            IsPerpetual = true,
            PurchaseGeneration = purchaseGeneration,
            IncludedUpdates = StandardIncludedUpdates,
            UpdatesThroughGeneration = checked(purchaseGeneration + StandardIncludedUpdates)
        };

        return Sign(privateKeyPem, claims);
    }

    /// <summary>
    /// The email rule only requires a non-blank value containing '@', so "a@b" passes.
    /// </summary>
    private static void ValidateCustomer(string privateKeyPem, string customerName, string customerEmail)
    {
        if (string.IsNullOrWhiteSpace(customerName)) throw new ArgumentException("Customer name is required.", nameof(customerName));
        if (string.IsNullOrWhiteSpace(customerEmail) || !customerEmail.Contains('@')) throw new ArgumentException("A valid customer email is required.", nameof(customerEmail));
        if (string.IsNullOrWhiteSpace(privateKeyPem)) throw new ArgumentException("The private signing key is required.", nameof(privateKeyPem));
    }

    /// <summary>
    /// The signature covers exactly the serialized bytes that travel in the token, so Validate
    /// checks those bytes directly and never has to reserialize.
    /// </summary>
    private static string Sign(string privateKeyPem, LicenseClaims claims)
    {
        byte[] payload = LicenseToken.SerializeClaims(claims);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        // DER-encoded signatures are produced here, and Validate must name the same format or
        // verification fails.
        byte[] signature = ecdsa.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return LicenseToken.Compose(payload, signature);
    }
}

/// <summary>
/// Claims is null whenever IsValid is false; Message always holds text for the caller to show.
/// </summary>
public sealed record LicenseValidationResult(bool IsValid, LicenseClaims? Claims, string Message)
{
    public static LicenseValidationResult Invalid(string message) => new(false, null, message);
    public static LicenseValidationResult Valid(LicenseClaims claims) => new(true, claims, "License is valid.");
}

public static class LicenseVerifier
{
    /// <summary>
    /// Checks run in a fixed order: token format, signature, schema, product, customer fields, then
    /// time. The first failure returns a result with a message, and crypto or JSON errors become
    /// results rather than exceptions.
    /// </summary>
    public static LicenseValidationResult Validate(string token, string publicKeyPem, DateTimeOffset nowUtc)
    {
        // A null token becomes an empty string, which TryParse rejects as a format error.
        if (!LicenseToken.TryParse(token ?? "", out byte[] payload, out byte[] signature))
            return LicenseValidationResult.Invalid("The license key format is not valid.");

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature is verified before deserializing, so JSON that was not signed with the
            // matching key is never parsed.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return LicenseValidationResult.Invalid("The license signature is not valid.");

            var claims = LicenseToken.DeserializeClaims(payload);
            // Schema versions 1 and 2 are accepted; null JSON ("null") is rejected here as well.
            if (claims is null || claims.SchemaVersion is < 1 or > 2)
                return LicenseValidationResult.Invalid("The license data version is not supported.");
            if (!string.Equals(claims.Product, "UpgradeRAR-Pro", StringComparison.Ordinal)
                && !string.Equals(claims.Product, "UpgradeRAR-Standard", StringComparison.Ordinal))
                return LicenseValidationResult.Invalid("This license is not for Upgrade RAR.");
            if (string.IsNullOrWhiteSpace(claims.LicenseId)
                || string.IsNullOrWhiteSpace(claims.CustomerName)
                || string.IsNullOrWhiteSpace(claims.CustomerEmail))
                return LicenseValidationResult.Invalid("The license customer data is incomplete.");

            var utcNow = nowUtc.ToUniversalTime();
            if (utcNow < claims.NotBeforeUtc)
                return LicenseValidationResult.Invalid("The license is not active yet.");
            // Expiry is exclusive: at exactly ExpiresUtc the key is already expired.
            if (!claims.IsPerpetual && utcNow >= claims.ExpiresUtc)
                return LicenseValidationResult.Invalid($"The license expired on {claims.ExpiresUtc:yyyy-MM-dd}.");

            return LicenseValidationResult.Valid(claims);
        }
        catch (CryptographicException)
        {
            return LicenseValidationResult.Invalid("The license signature could not be verified.");
        }
        catch (JsonException)
        {
            return LicenseValidationResult.Invalid("The license data is damaged.");
        }
    }
}

/// <summary>
/// Token layout is "URAR1.&lt;payload&gt;.&lt;signature&gt;", with both parts Base64Url-encoded
/// without padding.
/// </summary>
internal static class LicenseToken
{
    public const string Prefix = "URAR1";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when reading.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static byte[] SerializeClaims(LicenseClaims claims) => JsonSerializer.SerializeToUtf8Bytes(claims, JsonOptions);

    public static string Compose(byte[] payload, byte[] signature) =>
        Prefix + "." + Base64UrlEncode(payload) + "." + Base64UrlEncode(signature);

    public static bool TryParse(string token, out byte[] payload, out byte[] signature)
    {
        payload = Array.Empty<byte>();
        signature = Array.Empty<byte>();
        // Blank tokens and tokens over 8192 characters are rejected before splitting.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 8192) return false;

        // Surrounding whitespace is removed, so a key pasted with a trailing newline still parses.
        string[] parts = token.Trim().Split('.');
        if (parts.Length != 3 || !string.Equals(parts[0], Prefix, StringComparison.Ordinal)) return false;
        try
        {
            payload = Base64UrlDecode(parts[1]);
            signature = Base64UrlDecode(parts[2]);
            // Re-encoding and comparing gives each byte string only one accepted spelling. For
            // example, "QQ==" decodes to the same byte as "QQ" but re-encodes as "QQ", so it is
            // rejected.
            return payload.Length > 0
                   && signature.Length > 0
                   && string.Equals(parts[1], Base64UrlEncode(payload), StringComparison.Ordinal)
                   && string.Equals(parts[2], Base64UrlEncode(signature), StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static LicenseClaims? DeserializeClaims(byte[] payload) =>
        JsonSerializer.Deserialize<LicenseClaims>(payload, JsonOptions);

    /// <summary>
    /// Standard Base64 with the '=' padding stripped and '+' and '/' swapped for '-' and '_'.
    /// </summary>
    private static string Base64UrlEncode(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        string padded = value.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length mod 4: remainder 2 needs "==", 3 needs "=".
        // Remainder 1 cannot come from any byte count, so it throws FormatException, which
        // TryParse turns into false.
        padded += (padded.Length % 4) switch
        {
            0 => "",
            2 => "==",
            3 => "=",
            _ => throw new FormatException("Invalid Base64Url value.")
        };
        return Convert.FromBase64String(padded);
    }
}
