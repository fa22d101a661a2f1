/*
 * Sends an encrypted archive by email through a stored mail-sender profile. The window holds the
 * store and the current profile. ChangeAccount updates both, and UpdateAccountText shows whether
 * the profile is ready and enables Send to match. Send builds an EncryptedArchiveMessage from the
 * trimmed fields and passes it to MailDeliveryService, with a progress callback that writes to the
 * status text. Success closes the window with true. A failure shows the error and keeps the window
 * open, and the busy state is cleared either way. The subject is filled from the attachment's file
 * name only while it is blank.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace UpgradeRAR;

public partial class SendEncryptedArchiveDialog : Window
{
    private readonly MailAccountStore _store;
    /// <summary>
    /// Not readonly because ChangeAccount can replace or clear it. Null means no sender is
    /// connected.
    /// </summary>
    private MailAccountProfile? _profile;

    internal SendEncryptedArchiveDialog(MailAccountStore store, MailAccountProfile? profile, string? attachmentPath = null)
    {
        _store = store;
        _profile = profile;
        InitializeComponent();
        // Setting the text raises TextChanged, which already tries to fill the subject before the
        // explicit call below.
        AttachmentTextBox.Text = attachmentPath ?? string.Empty;
        BodyTextBox.Text = "Hello,\n\nAttached is an encrypted archive. Open it with UpgradeRAR, WinRAR or 7-Zip and follow the access instructions included in the archive.\n\nFor security, the archive password is not included in this email.";
        UpdateAccountText();
        UpdateDefaultSubject();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose an encrypted archive",
            Filter = "Encrypted archives|*.u-upg;*.zip;*.urar|All files|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            AttachmentTextBox.Text = dialog.FileName;
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Checked again even though the button is disabled when the profile is not ready, so a
        // stale click cannot send.
        if (_profile?.IsReady != true)
        {
            System.Windows.MessageBox.Show(this, "Connect a mail sender first.", "Mail sender required", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            SetBusy(true, "Verifying the encrypted attachment…");
            // A Progress created on the UI thread posts each report back to that thread, so the
            // lambda can update StatusText while the send is awaited.
            var progress = new Progress<string>(status => StatusText.Text = status);
            // Building the message sits inside the try, so an exception from its constructor is
            // shown the same way as a failed send.
            var message = new EncryptedArchiveMessage(
                RecipientTextBox.Text.Trim(),
                SubjectTextBox.Text.Trim(),
                BodyTextBox.Text,
                AttachmentTextBox.Text.Trim());
            await new MailDeliveryService(_store).SendAsync(_profile, message, progress);
            System.Windows.MessageBox.Show(this,
                "The encrypted archive was handed to " + _profile.ProviderDisplayName + " for delivery.\n\nNo archive password was included.",
                "Encrypted archive sent", MessageBoxButton.OK, MessageBoxImage.Information);
            // DialogResult closes the window only after the send completed without throwing.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            System.Windows.MessageBox.Show(this, ex.Message, "Encrypted archive was not sent", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after both success and failure. Send comes back only if the profile is still
            // ready.
            SetBusy(false, string.Empty);
        }
    }

    private void ChangeAccount_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new MailAccountDialog(_profile) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Disconnect takes precedence over any profile the account dialog returned.
            if (dialog.ShouldDisconnect)
            {
                _store.Clear();
                _profile = null;
            }
            else if (dialog.ResultProfile is not null)
            {
                // The profile is saved before _profile changes, so if Save throws, the window
                // keeps the previous sender and the error is shown.
                _store.Save(dialog.ResultProfile);
                _profile = dialog.ResultProfile;
            }
            UpdateAccountText();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Mail sender could not be saved", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UpdateAccountText()
    {
        AccountText.Text = _profile?.IsReady == true
            ? _profile.SenderDisplayName + " <" + _profile.SenderEmail + "> — " + _profile.ProviderDisplayName
            : "No mail sender connected";
        SendButton.IsEnabled = _profile?.IsReady == true;
    }

    private void AttachmentTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateDefaultSubject();
    }

    private void UpdateDefaultSubject()
    {
        // Only a blank subject is filled, so text the user typed is never overwritten. Once
        // filled, later attachment changes leave it alone. For example, C:\a\data.zip gives
        // "Encrypted archive: data.zip". The null checks cover TextChanged firing during
        // InitializeComponent.
        if (SubjectTextBox is null || !string.IsNullOrWhiteSpace(SubjectTextBox.Text)) return;
        var path = AttachmentTextBox?.Text;
        if (!string.IsNullOrWhiteSpace(path))
            SubjectTextBox.Text = "Encrypted archive: " + Path.GetFileName(path);
    }

    private void SetBusy(bool busy, string status)
    {
        // Send is enabled only when the window is not busy and the profile is ready.
        SendButton.IsEnabled = !busy && _profile?.IsReady == true;
        CancelButton.IsEnabled = !busy;
        // A blank status leaves the current text, so the error that the catch block wrote survives
        // SetBusy(false, string.Empty).
        if (!string.IsNullOrWhiteSpace(status)) StatusText.Text = status;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
