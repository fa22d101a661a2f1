// Stand-in for Windows data protection (DPAPI) on builds off Windows: the ProtectedData members that
// the app calls, as AES-GCM under a random key kept in a per-user key file. On Windows the real
// System.Security.Cryptography.ProtectedData is used and this file is not compiled.
using System.IO;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

internal static class ProtectedData
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var result = new byte[NonceBytes + TagBytes + userData.Length];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, create: true), TagBytes);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceBytes + TagBytes), result.AsSpan(NonceBytes, TagBytes));
        nonce.CopyTo(result, 0);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes)
            throw new CryptographicException("The data is not protected data.");
        var plaintext = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, create: false), TagBytes);
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes),
            encryptedData.AsSpan(NonceBytes, TagBytes), plaintext);
        return plaintext;
    }

    private static byte[] DeriveKey(byte[]? entropy, bool create)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi");
        var keyFile = Path.Combine(folder, "user.key");
        if (!File.Exists(keyFile))
        {
            if (!create) throw new CryptographicException("No protection key exists for this user.");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
        }
        return HMACSHA256.HashData(File.ReadAllBytes(keyFile), entropy ?? []);
    }
}
