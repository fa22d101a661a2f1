/*
 * A WPF dialog that shows a license status computed elsewhere and lets the user enter a new key.
 * The constructor fills the headline, detail text and continue label from that status.
 * Activate_Click validates the typed key and, on success, stores it in ActivatedLicenseKey and
 * closes with DialogResult true. Continue closes with false, so callers should read
 * ActivatedLicenseKey only after a true result.
 */
using System.Windows;

namespace UpgradeRAR;

public partial class LicenseDialog : Window
{
    private readonly ProLicenseStatus _status;

    internal LicenseDialog(ProLicenseStatus status, string currentKey)
    {
        InitializeComponent();
        _status = status;
        LicenseKeyBox.Text = currentKey ?? "";
        StatusHeadlineText.Text = status.Mode switch
        {
            ProLicenseMode.Pro => "Pro Annual license active",
            ProLicenseMode.Standard => "Standard Lifetime license active",
            ProLicenseMode.Trial => "14-day Pro trial active",
            ProLicenseMode.UpdateNotIncluded => "This update is not included",
            _ => "Upgrade RAR license required"
        };
        StatusDetailText.Text = status.Detail;
        // Whether archive features are active decides whether continuing keeps full use or drops
        // to reader mode.
        ContinueButton.Content = status.IsArchiveFeaturesActive ? "Continue" : "Continue in reader mode";
    }

    public string? ActivatedLicenseKey { get; private set; }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Removes every whitespace character, including inner spaces and line breaks, so a key
        // pasted across several lines still validates; ValidateLicenseKey itself only trims the
        // ends.
        var key = new string(LicenseKeyBox.Text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var result = LicenseService.ValidateLicenseKey(key);
        // Both IsValid and non-null Claims are required; otherwise the validator's message is
        // shown and the dialog stays open for another try.
        if (result is not { IsValid: true, Claims: not null })
        {
            ValidationMessageText.Text = result.Message;
            return;
        }

        var claims = result.Claims;
        // Repeats the service's generation rule, so a Standard key with UpdatesThroughGeneration 0
        // is refused here instead of being accepted and then evaluated as UpdateNotIncluded.
        if (claims.Product == "UpgradeRAR-Standard" && claims.UpdatesThroughGeneration < 1)
        {
            ValidationMessageText.Text = $"This Standard license covers generations through {claims.UpdatesThroughGeneration}; this build is generation {1}.";
            return;
        }

        // Set before DialogResult, because assigning DialogResult closes the modal dialog and the
        // caller then reads this property.
        ActivatedLicenseKey = key;
        ValidationMessageText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(21, 128, 61));
        ValidationMessageText.Text = claims.IsPerpetual
            ? $"Lifetime Standard license accepted for {claims.CustomerName}; updates through generation {claims.UpdatesThroughGeneration}."
            : $"Annual Pro license accepted for {claims.CustomerName}; valid through {claims.ExpiresUtc.ToLocalTime():yyyy-MM-dd}.";
        DialogResult = true;
    }

    private void Continue_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
