using Xunit;

namespace UpgradeRAR.Tests;

[Collection("Mail providers")]
public sealed class MailDeliveryTests(MailProvidersFixture mail)
{
    /// <summary>
    /// Attachments of this many bytes or more are expected to report the "Uploading encrypted
    /// attachment… 100%" step; smaller ones are not.
    /// </summary>
    private const long GraphSimpleLimit = 3_080_192;

    [Theory]
    [InlineData("GmailOAuth", "standin.user@gmail.com", "Stand-in Gmail User")]
    [InlineData("MicrosoftOAuth", "standin.user@outlook.com", "Stand-in Outlook User")]
    public async Task ConnectAsyncSignsInThroughTheBrowser(string provider, string email, string name)
    {
        var profile = await mail.ProfileAsync(Enum.Parse<MailProviderKind>(provider));

        Assert.Equal(email, profile.SenderEmail);
        Assert.Equal(name, profile.SenderDisplayName);
        // The refresh token is held only in protected form, and unprotecting it must give a
        // non-empty value.
        Assert.False(string.IsNullOrEmpty(LocalSecretProtector.Unprotect(profile.ProtectedRefreshToken)));
    }

    [Theory]
    [InlineData("GmailOAuth", false)]
    [InlineData("MicrosoftOAuth", true)]
    public async Task RefreshAccessTokenAsyncReportsARotatedTokenOnlyWhenTheProviderRotates(string provider, bool rotates)
    {
        var profile = await mail.ProfileAsync(Enum.Parse<MailProviderKind>(provider));

        var access = await OAuthMailConnector.RefreshAccessTokenAsync(profile, CancellationToken.None);

        Assert.False(string.IsNullOrEmpty(access.AccessToken));
        // Only the Microsoft case reports a rotated token, and whenever one is reported it must
        // differ from the stored one.
        Assert.Equal(rotates, access.RotatedRefreshToken is not null);
        Assert.NotEqual(LocalSecretProtector.Unprotect(profile.ProtectedRefreshToken), access.RotatedRefreshToken);
    }

    [Theory]
    [InlineData("GmailOAuth", 1_000)]
    [InlineData("MicrosoftOAuth", 1_000)]
    [InlineData("MicrosoftOAuth", 4_500_000)]
    [InlineData("SmtpAppPassword", 1_000)]
    public async Task SendAsyncDeliversTheAttachmentByteForByte(string provider, int payloadBytes)
    {
        var profile = await mail.ProfileAsync(Enum.Parse<MailProviderKind>(provider));
        var zip = mail.Zip(payloadBytes);
        // Only the 4,500,000-byte payload is expected to reach the limit; the 1,000-byte payloads
        // stay below it.
        bool uploadSession = new FileInfo(zip).Length >= GraphSimpleLimit;
        var steps = new Steps();

        await Service().SendAsync(profile, new EncryptedArchiveMessage("friend@example.com", "Archive", "Password follows.", zip), steps);

        // Delivered gives the path where the provider saved the attachment, or null when nothing
        // arrived.
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(MailProvidersFixture.Delivered(Path.GetFileName(zip))!));
        Assert.Equal(uploadSession, steps.Contains("Uploading encrypted attachment… 100%"));
    }

    [Fact]
    public async Task SendAsyncSavesTheRotatedRefreshToken()
    {
        var profile = await mail.ProfileAsync(MailProviderKind.MicrosoftOAuth);
        var connected = profile.ProtectedRefreshToken;
        // A separate store lets the test read back what SendAsync saved.
        var store = new MailAccountStore(Path.Combine(mail.Work, Guid.NewGuid().ToString("N")));

        await new MailDeliveryService(store).SendAsync(profile, new EncryptedArchiveMessage("friend@example.com", "Archive", "", mail.Zip(1_000)));

        var saved = store.Load()!;
        // After sending, the store holds a new refresh token that must still work, and the token
        // from sign-in is then rejected as expired or revoked.
        Assert.NotEqual(LocalSecretProtector.Unprotect(connected), LocalSecretProtector.Unprotect(saved.ProtectedRefreshToken));
        await OAuthMailConnector.RefreshAccessTokenAsync(saved, CancellationToken.None);
        saved.ProtectedRefreshToken = connected;
        var retired = await Assert.ThrowsAsync<InvalidOperationException>(() => OAuthMailConnector.RefreshAccessTokenAsync(saved, CancellationToken.None));
        Assert.Contains("has expired or been revoked", retired.Message);
    }

    [Theory]
    [InlineData("GmailOAuth", "Gmail rejected the message. Invalid To header")]
    [InlineData("MicrosoftOAuth", "Microsoft Graph rejected the message. ErrorInvalidRecipients: At least one recipient is not valid.")]
    [InlineData("SmtpAppPassword", "Mailbox unavailable.")]
    public async Task ARefusedSendReportsTheProvidersMessage(string provider, string expected)
    {
        var profile = await mail.ProfileAsync(Enum.Parse<MailProviderKind>(provider));
        var zip = mail.Zip(1_000);

        // ThrowsAnyAsync accepts any exception type; only the message is compared.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() =>
            Service().SendAsync(profile, new EncryptedArchiveMessage("fail@example.com", "Archive", "", zip)));

        Assert.Contains(expected, refused.Message);
        // A refused send must leave no delivered copy.
        Assert.Null(MailProvidersFixture.Delivered(Path.GetFileName(zip)));
    }

    [Fact]
    public async Task AFailedLargeSendDeletesItsDraft()
    {
        var profile = await mail.ProfileAsync(MailProviderKind.MicrosoftOAuth);
        var zip = mail.Zip(4_500_000);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Service().SendAsync(profile, new EncryptedArchiveMessage("fail@example.com", "Archive", "", zip)));

        // For large files the failure comes when the completed draft is sent, and afterwards the
        // drafts folder must hold nothing named after the attachment.
        Assert.StartsWith("Microsoft Graph could not send the completed draft. ErrorInvalidRecipients:", refused.Message);
        var drafts = Path.Combine(MailProvidersFixture.State, "drafts");
        Assert.Empty(Directory.GetFiles(drafts, Path.GetFileName(zip) + "*", SearchOption.AllDirectories));
    }

    // The refresh token is unknown to the provider and the SMTP password is not protected data, so a check that
    // ran after a network call or after opening the password would fail with another message.
    [Theory]
    [InlineData("profile", "Configure a mail account before sending.")]
    [InlineData("recipient", "Enter a valid recipient email address.")]
    [InlineData("subject", "Enter a subject.")]
    [InlineData("attachment", "payload entry 'payload.bin' is not encrypted")]
    [InlineData("tls", "SMTP sending without TLS is blocked.")]
    public async Task InputChecksFailBeforeAnyNetworkCall(string fault, string expected)
    {
        // The tls case uses an SMTP profile with TLS switched off; every other case uses a Gmail
        // profile, and the profile case leaves the sender empty.
        var profile = fault == "tls"
            ? new MailAccountProfile
            {
                Provider = MailProviderKind.SmtpAppPassword, SenderEmail = "sender@example.com", SmtpHost = "127.0.0.1", SmtpPort = 2525,
                SmtpUsername = "sender@example.com", ProtectedSmtpAppPassword = "not protected", SmtpUseTls = false
            }
            : new MailAccountProfile
            {
                Provider = MailProviderKind.GmailOAuth, SenderEmail = fault == "profile" ? "" : "sender@example.com",
                OAuthClientId = "1234-test.apps.googleusercontent.com", ProtectedRefreshToken = LocalSecretProtector.Protect("unknown")
            };
        // The recipient case leaves out the @, the subject case uses only a space, and the
        // attachment case builds an unencrypted zip.
        var message = new EncryptedArchiveMessage(fault == "recipient" ? "friend.example.com" : "friend@example.com",
            fault == "subject" ? " " : "Archive", "", mail.Zip(1_000, encrypted: fault != "attachment"));

        var refused = await Assert.ThrowsAnyAsync<Exception>(() => Service().SendAsync(profile, message));

        Assert.Contains(expected, refused.Message);
    }

    /// <summary>
    /// Each call gets its own store folder, so saved tokens do not carry over between sends.
    /// </summary>
    private MailDeliveryService Service() => new(new MailAccountStore(Path.Combine(mail.Work, Guid.NewGuid().ToString("N"))));

    /// <summary>
    /// Report adds straight to the list with no synchronization context, so every message is
    /// present once SendAsync returns.
    /// </summary>
    private sealed class Steps : List<string>, IProgress<string>
    {
        public void Report(string value) => Add(value);
    }
}
