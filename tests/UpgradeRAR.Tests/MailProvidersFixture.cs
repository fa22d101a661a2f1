using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace UpgradeRAR.Tests;

[CollectionDefinition("Mail providers")]
public sealed class MailProvidersCollection : ICollectionFixture<MailProvidersFixture>;

/// <summary>
/// Runs the mail providers stand-in (stubs/MailProviders) for the mail tests. It listens on 127.0.0.1:443 under the
/// providers' host names, so it needs root and the /etc/hosts lines that .ci/run writes. Its CA goes into this user's
/// root store, which .NET's HttpClient and SmtpClient trust, and xdg-open is pointed at the browser stand-in.
/// </summary>
public sealed class MailProvidersFixture : IDisposable
{
    public static readonly string State = Path.Combine(Path.GetTempPath(), "mail-providers-stand-in");
    public const string SmtpPassword = "stand-in-app-password";
    public readonly string Work = Directory.CreateTempSubdirectory("urar-mail-").FullName;
    private readonly Process _standIn;

    public MailProvidersFixture()
    {
        var stub = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stub, "stubs", "MailProviders"))) stub = Path.GetDirectoryName(stub)!;
        stub = Path.Combine(stub, "stubs", "MailProviders");
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(stub, "browser.sh"));
        _standIn = Process.Start("dotnet", ["run", "--project", stub]);
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (!Listening(443) || !Listening(2525))
        {
            if (_standIn.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException("The mail providers stand-in did not start (port 443 needs root).");
            Thread.Sleep(250);
        }
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(State, "ca.pem"))));
    }

    public void Dispose()
    {
        _standIn.Kill(entireProcessTree: true);
        _standIn.WaitForExit();
        Directory.Delete(Work, true);
    }

    internal async Task<MailAccountProfile> ProfileAsync(MailProviderKind provider)
    {
        if (provider == MailProviderKind.SmtpAppPassword)
            return new MailAccountProfile
            {
                Provider = provider, SenderEmail = "sender@example.com", SenderDisplayName = "Sender", SmtpHost = "127.0.0.1", SmtpPort = 2525,
                SmtpUsername = "sender@example.com", ProtectedSmtpAppPassword = LocalSecretProtector.Protect(SmtpPassword)
            };
        var clientId = provider == MailProviderKind.GmailOAuth ? "1234-test.apps.googleusercontent.com" : "8f3a1c52-7d4e-4b1a-9c61-2f0e5d7b9a13";
        var account = await OAuthMailConnector.ConnectAsync(provider, clientId, "common");
        return new MailAccountProfile
        {
            Provider = provider, SenderEmail = account.Email, SenderDisplayName = account.DisplayName, OAuthClientId = clientId,
            ProtectedRefreshToken = LocalSecretProtector.Protect(account.RefreshToken)
        };
    }

    /// <summary>A ZIP of random bytes, its one entry AES-256 encrypted unless told otherwise.</summary>
    public string Zip(int payloadBytes, bool encrypted = true)
    {
        var path = Path.Combine(Work, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = new ZipOutputStream(File.Create(path)) { Password = encrypted ? "zip password" : null };
        zip.PutNextEntry(new ZipEntry("payload.bin") { AESKeySize = encrypted ? 256 : 0 });
        zip.Write(RandomNumberGenerator.GetBytes(payloadBytes));
        return path;
    }

    /// <summary>The attachment of that name as the stand-in received it, or null.</summary>
    public static string? Delivered(string fileName) =>
        Directory.GetFiles(Path.Combine(State, "outbox"), fileName, SearchOption.AllDirectories).SingleOrDefault();

    private static bool Listening(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }
}
