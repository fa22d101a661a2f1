/*
 * Verifies the user's email in two steps against an access service whose base address the user can
 * edit. SendCode_Click checks the name and address, starts a verification and keeps the returned
 * challenge id. Verify_Click sends that id with the entered code and the device id. On success it
 * exposes the email, display name, normalized base address and device token, and closes with
 * DialogResult true. The stored challenge id decides whether the Verify button can be used.
 */
using System.Net.Mail;
using System.Windows;

namespace UpgradeRAR;

public partial class AccountDialog : Window
{
    private readonly string _deviceId;
    /// <summary>
    /// Set only after a code was sent; a later SendCode_Click replaces it, matching the message
    /// that a new code replaces the old one.
    /// </summary>
    private string? _challengeId;

    public string VerifiedEmail { get; private set; } = "";
    public string VerifiedDisplayName { get; private set; } = "";
    public string VerifiedApiBase { get; private set; } = "";
    public string DeviceToken { get; private set; } = "";

    public AccountDialog(string apiBase, string email, string displayName, string deviceId)
    {
        InitializeComponent();
        ApiBaseTextBox.Text = apiBase;
        EmailTextBox.Text = email;
        DisplayNameTextBox.Text = displayName;
        _deviceId = deviceId;
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        string email = EmailTextBox.Text.Trim();
        string displayName = DisplayNameTextBox.Text.Trim();
        if (!MailAddress.TryCreate(email, out _) || string.IsNullOrWhiteSpace(displayName))
        {
            MessageBox.Show(this, "Enter your name and a valid email address.", "Upgrade RAR",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            SetBusy(true, "Sending verification code…");
            // The client is built from the text box on each click, so editing the address between
            // the two steps sends verification to a different service.
            var client = new AccessClient(ApiBaseTextBox.Text.Trim());
            var challenge = await client.StartVerificationAsync(email, displayName, _deviceId, default);
            _challengeId = challenge.ChallengeId;
            VerifyButton.IsEnabled = true;
            // Whole minutes are shown: 600 seconds gives 10, while 30 seconds gives 0, which
            // Math.Max raises to 1.
            StatusText.Text = $"A one-time verification code was sent to {email}. It expires in " +
                              $"{Math.Max(1, challenge.ExpiresInSeconds / 60)} minutes. A new code replaces the old one.";
            CodeTextBox.Focus();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Email verification failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        // Only the length is checked, so any six characters pass here and the service decides
        // whether the code is right.
        if (string.IsNullOrWhiteSpace(_challengeId) || CodeTextBox.Text.Trim().Length != 6)
        {
            MessageBox.Show(this, "Enter the 6-digit verification code.", "Upgrade RAR",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            SetBusy(true, "Verifying…");
            string apiBase = ApiBaseTextBox.Text.Trim();
            var client = new AccessClient(apiBase);
            var registration = await client.VerifyDeviceAsync(
                _challengeId, CodeTextBox.Text.Trim(), _deviceId, default);
            VerifiedEmail = registration.Email;
            VerifiedDisplayName = registration.DisplayName;
            // Trailing slashes are trimmed and exactly one is added, so "api/v1" and "api/v1//"
            // both become "api/v1/".
            VerifiedApiBase = apiBase.TrimEnd('/') + "/";
            DeviceToken = registration.DeviceToken;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Email verification failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy, string status = "")
    {
        SendCodeButton.IsEnabled = !busy;
        // Verify stays disabled while busy and until a challenge exists, so finally re-enables it
        // only after a code was sent.
        VerifyButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(_challengeId);
        if (busy) StatusText.Text = status;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
