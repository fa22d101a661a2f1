/*
 * Lets the user edit the single saved mail sender in a modal window, either by signing in through
 * the browser for Gmail or Microsoft or by entering SMTP settings with an App Password. The
 * constructor copies an existing profile into the controls, and the provider combo index (0 Gmail,
 * 1 Microsoft, 2 SMTP) drives which panels UpdateProviderUi shows. Three paths close the window
 * with DialogResult true: a browser sign-in that builds a profile around a new protected refresh
 * token, Save, which either reuses the original token or builds an SMTP profile, and Disconnect,
 * which sets ShouldDisconnect with no profile. The caller reads ResultProfile and ShouldDisconnect
 * after the window closes.
 */
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;

namespace UpgradeRAR;

public partial class MailAccountDialog : Window
{
    private const string GoogleClientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";

    /// <summary>
    /// Profile handed in by the caller, null when none is saved; Save reuses its refresh token,
    /// email and SMTP password, and SetBusy uses it to decide whether Disconnect may be enabled.
    /// </summary>
    private readonly MailAccountProfile? _original;
    /// <summary>
    /// Assigned only just before DialogResult is set to true, so it stays null after Cancel and is
    /// reset to null by Disconnect.
    /// </summary>
    internal MailAccountProfile? ResultProfile { get; private set; }
    public bool ShouldDisconnect { get; private set; }

    internal MailAccountDialog(MailAccountProfile? existing)
    {
        InitializeComponent();
        _original = existing;
        // Must stay the inverse of SelectedProvider; a null profile lands on index 0, which is
        // Gmail.
        ProviderComboBox.SelectedIndex = existing?.Provider switch
        {
            MailProviderKind.MicrosoftOAuth => 1,
            MailProviderKind.SmtpAppPassword => 2,
            _ => 0
        };
        if (existing is not null)
        {
            DisplayNameTextBox.Text = existing.SenderDisplayName;
            EmailTextBox.Text = existing.SenderEmail;
            // Only a Microsoft client ID is shown for editing; the Gmail client ID is never
            // entered by the user.
            ClientIdTextBox.Text = existing.Provider == MailProviderKind.MicrosoftOAuth ? existing.OAuthClientId ?? "" : "";
            TenantTextBox.Text = existing.OAuthTenant ?? "common";
            SmtpHostTextBox.Text = existing.SmtpHost ?? "";
            SmtpPortTextBox.Text = existing.SmtpPort.ToString();
            SmtpUsernameTextBox.Text = existing.SmtpUsername ?? "";
            SmtpTlsCheckBox.IsChecked = existing.SmtpUseTls;
            StatusText.Text = $"Connected: {existing.ProviderDisplayName} — {existing.SenderEmail}. Saved secrets remain protected by Windows.";
        }
        DisconnectButton.IsEnabled = existing is not null;
        // Called directly because setting SelectedIndex raises no change event when the index
        // already held that value.
        UpdateProviderUi();
    }

    /// <summary>
    /// Any index other than 1 or 2, including -1 for no selection, counts as Gmail.
    /// </summary>
    private MailProviderKind SelectedProvider => ProviderComboBox.SelectedIndex switch
    {
        1 => MailProviderKind.MicrosoftOAuth,
        2 => MailProviderKind.SmtpAppPassword,
        _ => MailProviderKind.GmailOAuth
    };

    private void ProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { if (OAuthPanel is not null) UpdateProviderUi(); }

    private void UpdateProviderUi()
    {
        // Example: index 2 gives SmtpAppPassword, so oauth is false, the SMTP panel shows, the
        // email box becomes editable and the button reads "Save SMTP".
        bool oauth = SelectedProvider is MailProviderKind.GmailOAuth or MailProviderKind.MicrosoftOAuth;
        OAuthPanel.Visibility = oauth ? Visibility.Visible : Visibility.Collapsed;
        SmtpPanel.Visibility = oauth ? Visibility.Collapsed : Visibility.Visible;
        ClientIdPanel.Visibility = SelectedProvider == MailProviderKind.MicrosoftOAuth ? Visibility.Visible : Visibility.Collapsed;
        TenantPanel.Visibility = SelectedProvider == MailProviderKind.MicrosoftOAuth ? Visibility.Visible : Visibility.Collapsed;
        // For OAuth the address comes from the signed-in account, so the box is read-only.
        EmailTextBox.IsReadOnly = oauth;
        ConnectOAuthButton.Content = SelectedProvider == MailProviderKind.GmailOAuth ? "Connect Gmail in browser" : "Connect Microsoft in browser";
        OAuthHelpText.Text = SelectedProvider == MailProviderKind.GmailOAuth
            ? "Choose your Google account in the system browser. UpgradeRAR uses its registered public app ID, a random 127.0.0.1 loopback port and PKCE; no Client ID or mailbox password is required from you."
            : "Requires a Microsoft public desktop app registration with redirect URI http://localhost. Permissions: User.Read, Mail.Send and Mail.ReadWrite for large encrypted attachments.";
        SaveButton.Content = oauth ? "Save changes" : "Save SMTP";
    }

    private async void ConnectOAuth_Click(object sender, RoutedEventArgs e)
    {
        // Gmail always signs in with the built-in client ID constant; Microsoft uses the trimmed
        // text the user typed.
        string clientId = SelectedProvider == MailProviderKind.GmailOAuth
            ? GoogleClientId
            : ClientIdTextBox.Text.Trim();
        if (SelectedProvider == MailProviderKind.MicrosoftOAuth && string.IsNullOrWhiteSpace(clientId))
        {
            MessageBox.Show(this, "Enter the Microsoft public desktop application Client ID.", "OAuth setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // Disables the provider choice, Connect, Save and Disconnect so nothing else runs
            // while the sign-in is awaited.
            SetBusy(true, "The system browser is opening. Sign in and approve only the displayed mail permissions…");
            // Waits until the browser redirect arrives or the connector's five-minute limit
            // passes; a blank tenant is turned into "common" inside the connector.
            var result = await OAuthMailConnector.ConnectAsync(SelectedProvider, clientId, TenantTextBox.Text.Trim());
            // A name typed by the user wins; a blank box falls back to the name the provider
            // reports.
            string displayName = string.IsNullOrWhiteSpace(DisplayNameTextBox.Text) ? result.DisplayName : DisplayNameTextBox.Text.Trim();
            ResultProfile = new MailAccountProfile
            {
                Provider = SelectedProvider,
                SenderEmail = result.Email,
                SenderDisplayName = displayName,
                OAuthClientId = clientId,
                OAuthTenant = SelectedProvider == MailProviderKind.MicrosoftOAuth ? NormalizeTenant(TenantTextBox.Text) : null,
                ProtectedRefreshToken = LocalSecretProtector.Protect(result.RefreshToken),
                ConnectedUtc = DateTime.UtcNow
            };
            // Setting DialogResult closes the window, and this is reached only after every step
            // above succeeded.
            DialogResult = true;
        }
        catch (OperationCanceledException)
        { StatusText.Text = "OAuth sign-in timed out or was cancelled. Nothing was saved."; }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "OAuth connection failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false, ""); }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var provider = SelectedProvider;
        string displayName = DisplayNameTextBox.Text.Trim();
        string email = EmailTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        { MessageBox.Show(this, "Enter the sender name.", "Mail sender", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        if (provider is MailProviderKind.GmailOAuth or MailProviderKind.MicrosoftOAuth)
        {
            // For Gmail the original client ID is kept when the original profile was Gmail with a
            // non-blank ID, otherwise the constant is used, so a previously connected Gmail
            // profile always compares equal below.
            string clientId = provider == MailProviderKind.GmailOAuth
                ? (_original is not null && _original.Provider == MailProviderKind.GmailOAuth && !string.IsNullOrWhiteSpace(_original.OAuthClientId)
                    ? _original.OAuthClientId
                    : GoogleClientId)
                : ClientIdTextBox.Text.Trim();
            // Save cannot obtain tokens itself: it needs an original profile of the same provider,
            // the exact same client ID (ordinal comparison) and a stored token. Example: switching
            // from Microsoft to Gmail, or editing one character of the Microsoft ID, returns here
            // without saving.
            if (_original is null || _original.Provider != provider || !string.Equals(_original.OAuthClientId, clientId, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(_original.ProtectedRefreshToken))
            {
                MessageBox.Show(this, "Use Connect in browser after selecting a different OAuth provider or changing the Microsoft Client ID.", "OAuth connection required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Only the display name and the tenant can change here; email, token and connection
            // time are carried over from the original.
            ResultProfile = new MailAccountProfile
            {
                Provider = provider,
                SenderEmail = _original.SenderEmail,
                SenderDisplayName = displayName,
                OAuthClientId = clientId,
                OAuthTenant = provider == MailProviderKind.MicrosoftOAuth ? NormalizeTenant(TenantTextBox.Text) : null,
                ProtectedRefreshToken = _original.ProtectedRefreshToken,
                ConnectedUtc = _original.ConnectedUtc
            };
            DialogResult = true;
            return;
        }

        // SMTP path; the address must parse as a mail address.
        if (!MailAddress.TryCreate(email, out _))
        { MessageBox.Show(this, "Enter a valid sender email address.", "SMTP setup", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The port must parse and lie between 1 and 65535, so "0", "70000" or "abc" all stop here,
        // as does a blank host or username.
        if (string.IsNullOrWhiteSpace(SmtpHostTextBox.Text) || !int.TryParse(SmtpPortTextBox.Text, out int smtpPort) || smtpPort is <= 0 or > 65535 || string.IsNullOrWhiteSpace(SmtpUsernameTextBox.Text))
        { MessageBox.Show(this, "Enter the SMTP host, port and username supplied by the mail provider.", "SMTP setup", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // TLS must be checked; the saved profile always has SmtpUseTls set to true.
        if (SmtpTlsCheckBox.IsChecked != true)
        { MessageBox.Show(this, "TLS is mandatory. UpgradeRAR will not send mailbox credentials over plain SMTP.", "SMTP blocked", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        // An empty password box keeps the stored protected password only when the original profile
        // was SMTP; switching from an OAuth profile requires typing a new one.
        string? protectedPassword = !string.IsNullOrEmpty(SmtpPasswordBox.Password)
            ? LocalSecretProtector.Protect(SmtpPasswordBox.Password)
            : (_original?.Provider == MailProviderKind.SmtpAppPassword ? _original.ProtectedSmtpAppPassword : null);
        if (string.IsNullOrWhiteSpace(protectedPassword))
        { MessageBox.Show(this, "Enter an App Password. The normal mailbox password must not be used.", "SMTP setup", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Each SMTP save stamps a new connection time.
        ResultProfile = new MailAccountProfile
        {
            Provider = provider,
            SenderEmail = email,
            SenderDisplayName = displayName,
            SmtpHost = SmtpHostTextBox.Text.Trim(),
            SmtpPort = smtpPort,
            SmtpUsername = SmtpUsernameTextBox.Text.Trim(),
            ProtectedSmtpAppPassword = protectedPassword,
            SmtpUseTls = true,
            ConnectedUtc = DateTime.UtcNow
        };
        DialogResult = true;
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        // Anything but Yes leaves the dialog open with nothing changed.
        if (MessageBox.Show(this, "Disconnect this mail sender and remove its locally protected token/App Password?", "Disconnect mail sender", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        ShouldDisconnect = true;
        ResultProfile = null;
        // The caller is expected to act on ShouldDisconnect; the dialog itself deletes nothing.
        DialogResult = true;
    }

    private void SetBusy(bool busy, string status)
    {
        ProviderComboBox.IsEnabled = !busy;
        ConnectOAuthButton.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy;
        // Disconnect returns only when an original profile existed, matching the constructor.
        DisconnectButton.IsEnabled = !busy && _original is not null;
        if (!string.IsNullOrWhiteSpace(status)) StatusText.Text = status;
    }

    /// <summary>
    /// Example: "  organizations " becomes "organizations"; blank or whitespace becomes "common".
    /// </summary>
    private static string NormalizeTenant(string tenant) => string.IsNullOrWhiteSpace(tenant) ? "common" : tenant.Trim();
    /// <summary>
    /// ResultProfile stays null on this path.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
