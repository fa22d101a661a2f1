/*
 * Collects how a new archive should be protected, and callers read the choices through its
 * properties after it closes. The isUpgradeRar flag shows either the access-approval checkbox or
 * the password checkbox, and sets the intro text. The selected encryption item's tag decides the
 * mode and the warning note shown under it. Continue validates the password, its confirmation and
 * the optional owner email only when UsePassword is true.
 */
using System;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;

namespace UpgradeRAR;

public partial class ProtectionOptionsDialog : Window
{
    public bool UsePassword => ProtectCheckBox.IsChecked == true;
    public bool UseAccessApproval => ApprovalCheckBox.IsChecked == true;
    public string ArchivePassword => PasswordBox.Password;
    public string AccessOwnerEmail => OwnerEmailTextBox.Text.Trim();
    /// <summary>
    /// Only a selected item whose Tag text is exactly "ZIPCRYPTO" gives WindowsZipCrypto. No
    /// selection, a null tag or any other tag falls back to Aes256.
    /// </summary>
    internal ArchiveEncryptionMode EncryptionMode => (EncryptionComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "ZIPCRYPTO" ? ArchiveEncryptionMode.WindowsZipCrypto : ArchiveEncryptionMode.Aes256;

    public ProtectionOptionsDialog(bool isUpgradeRar, string? defaultOwnerEmail = null)
    {
        InitializeComponent();
        // A blank default leaves the text box as it is, and the identity text below then asks for
        // email verification.
        if (!string.IsNullOrWhiteSpace(defaultOwnerEmail))
        {
            OwnerEmailTextBox.Text = defaultOwnerEmail;
        }
        ApprovalIdentityText.Text = string.IsNullOrWhiteSpace(defaultOwnerEmail)
            ? "You will be asked to verify your email before archiving."
            : "Approval requests will be sent to " + defaultOwnerEmail + ".";

        // The approval checkbox and the password checkbox are shown in opposite cases, so only one
        // of them is visible.
        ApprovalCheckBox.Visibility = isUpgradeRar ? Visibility.Visible : Visibility.Collapsed;
        ApprovalIdentityText.Visibility = isUpgradeRar ? Visibility.Visible : Visibility.Collapsed;
        ProtectCheckBox.Visibility = isUpgradeRar ? Visibility.Collapsed : Visibility.Visible;
        ProtectionIntroText.Text = isUpgradeRar
            ? "Upgrade RAR can generate the encryption key and release it after you approve the recipient."
            : "Optional password protection for this ZIP. Choose AES-256 or legacy Windows Explorer compatibility.";
        // Called here so the note matches the initial selection before any SelectionChanged event
        // arrives.
        UpdateEncryptionNote();
    }

    private void EncryptionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateEncryptionNote();

    private void UpdateEncryptionNote()
    {
        // The guard covers SelectionChanged firing while InitializeComponent is still loading the
        // markup, before this control's field is assigned.
        if (ProtectionNoteText is null) return;
        ProtectionNoteText.Text = EncryptionMode == ArchiveEncryptionMode.WindowsZipCrypto
            ? "Exact PKZIP Traditional Encryption (ZipCrypto). It is weaker than AES-256, filenames remain visible, and Microsoft does not guarantee the password prompt on every Windows build."
            : "AES-256 is recommended. The email and Archive ID are visible metadata; the password is never stored in the archive or email.";
    }

    private void ProtectCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Same guard for checkbox events that can fire during InitializeComponent, before the
        // fields container exists.
        if (ProtectionFields is null) return;
        var enabled = ProtectCheckBox.IsChecked == true;
        ProtectionFields.IsEnabled = enabled;
        ProtectionFields.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Without a password nothing is validated, including the owner email.
        if (!UsePassword)
        {
            DialogResult = true;
            return;
        }

        // Length counts UTF-16 characters, so 9 characters are rejected and 10 are accepted.
        if (ArchivePassword.Length < 10)
        {
            MessageBox.Show(this, "Use a password with at least 10 characters.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
            PasswordBox.Focus();
            return;
        }

        // The ordinal comparison needs an exact character-by-character match, with no culture or
        // case folding.
        if (!string.Equals(ArchivePassword, ConfirmPasswordBox.Password, StringComparison.Ordinal))
        {
            MessageBox.Show(this, "The two passwords do not match.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
            ConfirmPasswordBox.Focus();
            return;
        }

        // An empty email is allowed. A non-empty one, already trimmed by AccessOwnerEmail, must
        // parse as a mail address.
        if (!string.IsNullOrWhiteSpace(AccessOwnerEmail) && !MailAddress.TryCreate(AccessOwnerEmail, out _))
        {
            MessageBox.Show(this, "Enter a valid owner email address or leave the field empty.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
            OwnerEmailTextBox.Focus();
            return;
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
