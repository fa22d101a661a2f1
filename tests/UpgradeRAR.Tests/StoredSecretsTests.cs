/*
 * Checks that LocalSecretProtector round-trips a secret and gives null for altered or non-base64
 * input. Also checks that MailAccountStore saves and reloads a complete profile, throws on one
 * with an empty SmtpHost while keeping the earlier saved file, and loads null when the stored
 * StorageVersion differs. Each test instance works in its own temporary folder, which Dispose
 * deletes.
 */
using Xunit;

namespace UpgradeRAR.Tests;

public sealed class StoredSecretsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("urar-store-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ASecretRoundTripsAndAnUnreadableOneGivesNull()
    {
        var protectedSecret = LocalSecretProtector.Protect("app-password-123");
        Assert.NotEqual("app-password-123", protectedSecret);
        Assert.Equal("app-password-123", LocalSecretProtector.Unprotect(protectedSecret));

        var bytes = Convert.FromBase64String(protectedSecret);
        // Flipping the low bit of the last byte corrupts the protected data, so Unprotect must
        // return null rather than throw or return text.
        bytes[^1] ^= 0x01;
        Assert.Null(LocalSecretProtector.Unprotect(Convert.ToBase64String(bytes)));
        Assert.Null(LocalSecretProtector.Unprotect("not base64!"));
    }

    [Fact]
    public void TheMailStoreSavesAndLoadsAReadyProfileOnly()
    {
        var store = new MailAccountStore(_folder);
        var profile = new MailAccountProfile
        {
            Provider = MailProviderKind.SmtpAppPassword,
            SenderEmail = "sender@example.com",
            SenderDisplayName = "Sender",
            SmtpHost = "smtp.example.com",
            SmtpUsername = "sender@example.com",
            ProtectedSmtpAppPassword = LocalSecretProtector.Protect("secret")
        };
        store.Save(profile);
        var loaded = store.Load();
        Assert.NotNull(loaded);
        Assert.Equal("smtp.example.com", loaded.SmtpHost);
        Assert.Equal("secret", LocalSecretProtector.Unprotect(loaded.ProtectedSmtpAppPassword));

        profile.SmtpHost = "";
        Assert.Throws<InvalidOperationException>(() => store.Save(profile));
        Assert.Equal("smtp.example.com", store.Load()!.SmtpHost);

        var path = Path.Combine(_folder, "mail-account.json");
        // Only the version field changes, so the null proves Load rejects a file by its
        // StorageVersion alone.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"StorageVersion\": 1", "\"StorageVersion\": 2"));
        Assert.Null(store.Load());
    }
}
