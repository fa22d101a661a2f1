/*
 * Defines the three sender kinds and the persisted profile that carries either the OAuth fields or
 * the SMTP fields for one sender, with secrets held only in their protected string form. IsReady
 * is the completeness check the store applies before writing, and ProviderDisplayName supplies the
 * label shown in the dialog's status line.
 */
using System.Net.Mail;

namespace UpgradeRAR;

internal enum MailProviderKind
{
    /// <summary>
    /// First member, so a profile without an explicit Provider counts as Gmail.
    /// </summary>
    GmailOAuth,
    MicrosoftOAuth,
    SmtpAppPassword
}

internal sealed class MailAccountProfile
{
    /// <summary>
    /// The store discards any loaded profile whose version is not 1.
    /// </summary>
    public int StorageVersion { get; set; } = 1;
    public MailProviderKind Provider { get; set; }
    public string SenderEmail { get; set; } = "";
    public string SenderDisplayName { get; set; } = "";
    public string? OAuthClientId { get; set; }
    /// <summary>
    /// Defaults to "common"; the dialog sets it to null for Gmail profiles.
    /// </summary>
    public string? OAuthTenant { get; set; } = "common";
    public string? ProtectedRefreshToken { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public string? SmtpUsername { get; set; }
    public string? ProtectedSmtpAppPassword { get; set; }
    public bool SmtpUseTls { get; set; } = true;
    public DateTime? ConnectedUtc { get; set; }

    /// <summary>
    /// The email must parse first; OAuth kinds then need a client ID and a protected token, SMTP
    /// needs host, port 1 to 65535, username and protected password. Example: an SMTP profile with
    /// port 0 is not ready. SmtpUseTls is not checked here.
    /// </summary>
    public bool IsReady
    {
        get
        {
            if (!MailAddress.TryCreate(SenderEmail, out _))
                return false;
            return Provider switch
            {
                MailProviderKind.GmailOAuth or MailProviderKind.MicrosoftOAuth =>
                    !string.IsNullOrWhiteSpace(OAuthClientId) && !string.IsNullOrWhiteSpace(ProtectedRefreshToken),
                MailProviderKind.SmtpAppPassword =>
                    !string.IsNullOrWhiteSpace(SmtpHost) && SmtpPort is > 0 and <= 65535 &&
                    !string.IsNullOrWhiteSpace(SmtpUsername) && !string.IsNullOrWhiteSpace(ProtectedSmtpAppPassword),
                _ => false
            };
        }
    }

    /// <summary>
    /// Any value other than the two OAuth kinds gets the SMTP label.
    /// </summary>
    public string ProviderDisplayName => Provider switch
    {
        MailProviderKind.GmailOAuth => "Gmail (OAuth)",
        MailProviderKind.MicrosoftOAuth => "Outlook / Microsoft 365 (OAuth)",
        _ => "Other mailbox (SMTP App Password)"
    };
}
