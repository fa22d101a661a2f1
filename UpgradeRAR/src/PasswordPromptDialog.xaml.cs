/*
 * Shows a modal window that collects an archive password and offers a way to ask the owner for
 * access. The constructor fills the labels and picks the access-request route. An absolute https
 * link comes first. Otherwise a parsable owner email enables a prepared mail message. With
 * neither, the button is disabled. Unlock, or Enter in the password box, closes the window with a
 * true result only when a password was typed, and ArchivePassword exposes what was entered.
 */
using System;
using System.Net.Mail;
using System.Windows;

namespace UpgradeRAR;

public partial class PasswordPromptDialog : Window
{
    private readonly string _archiveName;
    private readonly string _archiveId;
    private readonly string _ownerEmail;
    private readonly Uri? _accessRequestUri;

    public string ArchivePassword => PasswordBox.Password;

    public PasswordPromptDialog(string archiveName, string archiveId, string ownerEmail, string? accessRequestUrl = null)
    {
        InitializeComponent();
        _archiveName = archiveName;
        _archiveId = archiveId;
        _ownerEmail = ownerEmail;
        _accessRequestUri = Uri.TryCreate(accessRequestUrl, UriKind.Absolute, out var parsedAccessUri) && string.Equals(parsedAccessUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            ? parsedAccessUri
            : null;

        ArchiveNameText.Text = archiveName;
        ArchiveIdText.Text = string.IsNullOrWhiteSpace(archiveId) ? "Not provided" : archiveId;
        OwnerEmailText.Text = string.IsNullOrWhiteSpace(ownerEmail) ? "Not provided" : ownerEmail;
        // Enabled when the https link exists, or when the email is non-blank and
        // MailAddress.TryCreate accepts it. RequestAccess_Click relies on this, since its mail
        // route only checks for blank input.
        RequestAccessButton.IsEnabled = _accessRequestUri is not null || (!string.IsNullOrWhiteSpace(ownerEmail) && MailAddress.TryCreate(ownerEmail, out _));
        // These branches follow the same precedence as RequestAccess_Click: the link first, then
        // the email, then the disabled state.
        if (_accessRequestUri is not null)
        {
            RequestAccessButton.Content = "✉  Изпрати заявка за достъп";
            RequestInfoText.Text = "Ще се отвори защитена страница. Въведете своя имейл, потвърдете кода и изчакайте одобрение.";
        }
        else if (!RequestAccessButton.IsEnabled)
        {
            RequestInfoText.Text = "The archive does not contain a secure access-request link or owner email.";
        }
        else
        {
            RequestInfoText.Text = "This opens a prepared message in your default email app. It never includes the password.";
        }

        // Focus is requested once the window has loaded, so typing goes straight into the password
        // box.
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private void Unlock_Click(object sender, RoutedEventArgs e)
    {
        // Only an empty password is rejected, so a password of spaces alone is accepted. The
        // dialog stays open for another try.
        if (string.IsNullOrEmpty(ArchivePassword))
        {
            MessageBox.Show(this, "Enter the archive password.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
            PasswordBox.Focus();
            return;
        }

        // Setting DialogResult closes a window opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }

    private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Marking the key handled stops Enter from routing any further once the unlock check has
        // taken it over.
        e.Handled = true;
        Unlock_Click(sender, new RoutedEventArgs());
    }

    private void RequestAccess_Click(object sender, RoutedEventArgs e)
    {
        // The https link wins over the email, so a valid link means no mail message is ever
        // prepared.
        if (_accessRequestUri is not null)
        {
            try
            {
                // UseShellExecute makes the OS open the URL in the default browser instead of
                // trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_accessRequestUri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The secure access-request page could not be opened.\n\n" + ex.Message, "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return;
        }

        if (string.IsNullOrWhiteSpace(_ownerEmail)) return;
        var archiveId = string.IsNullOrWhiteSpace(_archiveId) ? "not provided" : _archiveId;
        // EscapeDataString percent-encodes the text so spaces, newlines and any & or ? in the
        // archive name cannot break the mailto query. For example, a space becomes %20 and \n
        // becomes %0A.
        var subject = Uri.EscapeDataString($"Access request for {_archiveName} [{archiveId}]");
        var body = Uri.EscapeDataString($"Hello,\n\nI am requesting access to the protected archive '{_archiveName}'.\nArchive ID: {archiveId}\n\nPlease approve the request and share the password through a secure channel.\n\nSent from Upgrade RAR.");
        // The owner address is escaped too, so its @ becomes %40.
        var uri = $"mailto:{Uri.EscapeDataString(_ownerEmail)}?subject={subject}&body={body}";
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The default email app could not be opened.\n\n" + ex.Message, "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
