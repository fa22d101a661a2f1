/*
 * Asks an archive's owner, through the access service named in the archive's metadata, to let this
 * device open it, then polls until the owner approves or denies. The constructor fills the
 * read-only fields from the metadata. Request_Click sends the request with the device id and token
 * and polls every five seconds. An approval with a secret stores it in UnlockSecret and closes the
 * dialog with DialogResult true. One CancellationTokenSource is cancelled by Cancel or by closing
 * the window, and it stops any pending call or delay.
 */
using System.Windows;

namespace UpgradeRAR;

public partial class AccessRequestDialog : Window
{
    private readonly AccessClient _client;
    private readonly ArchiveAccessMetadata _metadata;
    private readonly string _deviceId;
    private readonly string _deviceToken;
    private readonly CancellationTokenSource _cancellation = new();

    /// <summary>
    /// Null until an approved status arrives with a non-empty secret, so callers should read it
    /// only after DialogResult is true.
    /// </summary>
    public string? UnlockSecret { get; private set; }

    internal AccessRequestDialog(string archiveName, ArchiveAccessMetadata metadata, string requesterEmail,
        string deviceId, string deviceToken)
    {
        InitializeComponent();
        _metadata = metadata;
        _deviceId = deviceId;
        _deviceToken = deviceToken;
        // Fails construction when the metadata has no service address, so the dialog never opens
        // without a place to send the request.
        _client = new AccessClient(metadata.AccessApiBase ??
            throw new InvalidOperationException("The archive does not specify an access service."));
        ArchiveNameText.Text = archiveName;
        ArchiveIdText.Text = metadata.ArchiveId;
        OwnerEmailText.Text = metadata.OwnerEmail ?? "Not provided";
        RequesterEmailTextBox.Text = requesterEmail;
        // Closing the window by any means cancels the token, so an in-flight request or the
        // five-second wait ends instead of updating a closed window.
        Closed += (_, _) => _cancellation.Cancel();
    }

    private async void Request_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            RequestButton.IsEnabled = false;
            WaitingProgress.Visibility = Visibility.Visible;
            StatusText.Text = "Sending the request…";
            var receipt = await _client.CreateRequestAsync(
                _metadata.ArchiveId,
                MessageTextBox.Text.Trim(), _deviceId, _deviceToken, _cancellation.Token);
            // The receipt may already report "approved", which the status text reflects, but the
            // loop still polls once to fetch the unlock secret.
            StatusText.Text = string.Equals(receipt.Status, "approved", StringComparison.OrdinalIgnoreCase)
                ? "A permanent approval already exists. Unlocking…"
                : "Request sent. Waiting for the owner to choose Accept or Deny…";

            while (!_cancellation.IsCancellationRequested)
            {
                var status = await _client.GetRequestStatusAsync(receipt.RequestId, receipt.RequestToken,
                    _deviceId, _deviceToken, _cancellation.Token);
                if (string.Equals(status.Status, "denied", StringComparison.OrdinalIgnoreCase))
                {
                    WaitingProgress.Visibility = Visibility.Collapsed;
                    StatusText.Text = "The owner denied this access request.";
                    MessageBox.Show(this, "The owner denied this access request.", "Access denied",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // An "approved" status without a secret does not end the loop; polling continues
                // until the secret arrives or the token is cancelled.
                if (string.Equals(status.Status, "approved", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(status.UnlockSecret))
                {
                    UnlockSecret = status.UnlockSecret;
                    DialogResult = true;
                    return;
                }

                // Passing the token lets cancellation interrupt the wait at once; the resulting
                // OperationCanceledException is swallowed silently because the token is cancelled.
                await Task.Delay(TimeSpan.FromSeconds(5), _cancellation.Token);
            }
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            WaitingProgress.Visibility = Visibility.Collapsed;
            RequestButton.IsEnabled = true;
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Access request failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cancellation.Cancel();
        DialogResult = false;
    }
}
