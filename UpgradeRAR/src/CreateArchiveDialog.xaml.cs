/*
 * Collects everything needed to build an archive: a de-duplicated list of source files and
 * folders, an output path, a format code, and optional password or email-approval protection. The
 * format selection drives the rest of the dialog. Each change rewrites the output path's extension
 * and refreshes the info text through UpdateFormatInfo. It also decides, through
 * UpdateProtectionFields, which protection controls are shown. The public properties read the
 * controls directly, so they return whatever state the controls hold when read. Create_Click
 * validates the whole combination before setting DialogResult to true.
 */
using System.IO;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FolderDialog = System.Windows.Forms.FolderBrowserDialog;

namespace UpgradeRAR;

public partial class CreateArchiveDialog : Window
{
    /// <summary>
    /// Source paths in insertion order, held as full paths and kept unique ignoring case by
    /// AddSources; the first entry decides the default output folder and name.
    /// </summary>
    private readonly List<string> _sourcePaths = [];
    /// <summary>
    /// Fixed at construction. When false, the email-protected format and approval controls stay
    /// hidden, and Create_Click rejects "UUPG".
    /// </summary>
    private readonly bool _approvalAvailable;

    public string[] SourcePaths => _sourcePaths.ToArray();
    public string OutputPath => OutputTextBox.Text.Trim();
    /// <summary>
    /// Falls back to "ZIP" when nothing is selected or the item has no Tag; the format codes used
    /// throughout come from the ComboBoxItem tags.
    /// </summary>
    public string SelectedFormat => ((FormatComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString()) ?? "ZIP";
    public bool UsePassword => ProtectCheckBox.IsChecked == true;
    public bool UseAccessApproval => ApprovalCheckBox.IsChecked == true;
    public string ArchivePassword => PasswordBox.Password;
    public string AccessOwnerEmail => OwnerEmailTextBox.Text.Trim();
    /// <summary>
    /// Any tag other than "ZIPCRYPTO", including no selection, yields AES-256.
    /// </summary>
    internal ArchiveEncryptionMode EncryptionMode =>
        (EncryptionComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "ZIPCRYPTO"
            ? ArchiveEncryptionMode.WindowsZipCrypto
            : ArchiveEncryptionMode.Aes256;

    /// <summary>
    /// The two update calls at the end sync the info text and protection fields to the starting
    /// selection, because FormatComboBox_SelectionChanged ignores changes made before the window is
    /// loaded.
    /// </summary>
    public CreateArchiveDialog(bool approvalAvailable, string? defaultOwnerEmail = null, bool startWithEmailProtection = false)
    {
        InitializeComponent();
        _approvalAvailable = approvalAvailable;
        if (!string.IsNullOrWhiteSpace(defaultOwnerEmail))
            OwnerEmailTextBox.Text = defaultOwnerEmail;
        ApprovalIdentityText.Text = string.IsNullOrWhiteSpace(defaultOwnerEmail)
            ? "You will be asked to verify your email before the archive is created."
            : $"Approval requests will be sent to {defaultOwnerEmail}.";
        if (!_approvalAvailable)
        {
            ProtectedUpgOption.Visibility = Visibility.Collapsed;
            ApprovalCheckBox.IsChecked = false;
            ApprovalCheckBox.Visibility = Visibility.Collapsed;
            ApprovalIdentityText.Visibility = Visibility.Collapsed;
        }
        else if (startWithEmailProtection)
        {
            // The selection-changed handler returns early here since the window is not loaded yet,
            // so the approval checkbox and its text are set by hand instead.
            FormatComboBox.SelectedItem = ProtectedUpgOption;
            ApprovalCheckBox.IsChecked = true;
            ApprovalCheckBox.Visibility = Visibility.Visible;
            ApprovalIdentityText.Visibility = Visibility.Visible;
        }
        UpdateFormatInfo();
        UpdateProtectionFields();
    }

    private void AddSources_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's attached context menu directly below it on a normal click; nothing
        // happens if no menu is attached.
        if (AddSourcesButton.ContextMenu is null) return;
        AddSourcesButton.ContextMenu.PlacementTarget = AddSourcesButton;
        AddSourcesButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        AddSourcesButton.ContextMenu.IsOpen = true;
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose files to archive",
            Filter = "All files|*.*",
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true) AddSources(dialog.FileNames);
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new FolderDialog
        {
            Description = "Choose the folder to archive",
            UseDescriptionForTitle = true
        };
        // The Windows Forms dialog returns a DialogResult rather than bool?, and the using
        // declaration disposes it when the method ends.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) AddSources([dialog.SelectedPath]);
    }

    private void RemoveSources_Click(object sender, RoutedEventArgs e)
    {
        // Entries are matched by string value, and since paths are unique each selected entry
        // removes exactly one list item.
        foreach (var item in SourceListBox.SelectedItems.Cast<string>().ToArray())
            _sourcePaths.Remove(item);
        RefreshSourceList();
    }

    private void AddSources(IEnumerable<string> paths)
    {
        // GetFullPath normalizes each path before the case-insensitive duplicate check, so adding
        // "C:\Data\a.txt" after "c:\data\A.TXT" is ignored.
        foreach (var path in paths.Select(Path.GetFullPath))
        {
            if (!_sourcePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                _sourcePaths.Add(path);
        }
        RefreshSourceList();
        // The default is filled in only while the box is empty, so a path the user typed or
        // browsed to is not overwritten.
        if (string.IsNullOrWhiteSpace(OutputTextBox.Text)) SetDefaultOutputPath();
    }

    private void RefreshSourceList()
    {
        SourceListBox.Items.Clear();
        foreach (var path in _sourcePaths) SourceListBox.Items.Add(path);
        // N0 adds group separators, e.g. 1234 items shows "1,234 items selected." under an en-US
        // culture.
        SourceSummaryText.Text = _sourcePaths.Count switch
        {
            0 => "No files or folders selected.",
            1 => "1 item selected.",
            _ => $"{_sourcePaths.Count:N0} items selected."
        };
    }

    private void SetDefaultOutputPath()
    {
        if (_sourcePaths.Count == 0) return;
        var first = _sourcePaths[0];
        // A folder's archive goes beside it in its parent, and a file's goes in the file's own
        // directory. A root such as "C:\" has no parent, so Documents is used.
        var parent = Directory.Exists(first) ? Directory.GetParent(first)?.FullName : Path.GetDirectoryName(first);
        parent ??= Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Example: the single source "C:\Work\Report.docx" with ZIP selected gives
        // "C:\Work\Report.zip".
        OutputTextBox.Text = Path.Combine(parent, GetDefaultArchiveName() + GetExtension());
    }

    private string GetDefaultArchiveName()
    {
        // Zero or several sources share the generic name. A single folder keeps its full name,
        // while a single file loses only its last extension, so "notes.tar.gz" becomes
        // "notes.tar".
        if (_sourcePaths.Count != 1) return "selected-items";
        var first = _sourcePaths[0];
        return Directory.Exists(first) ? new DirectoryInfo(first).Name : Path.GetFileNameWithoutExtension(first);
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save archive",
            Filter = GetFilter(),
            AddExtension = true,
            FileName = (_sourcePaths.Count == 0 ? "archive" : GetDefaultArchiveName()) + GetExtension()
        };
        if (dialog.ShowDialog(this) == true) OutputTextBox.Text = dialog.FileName;
    }

    private void FormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes raised before the window is loaded are skipped; the constructor performs the
        // initial sync itself.
        if (!IsLoaded) return;
        // Only ZIP and the email-protected ZIP offer ZipCrypto, so for any other format a ZipCrypto
        // choice is reset to AES-256 (index 0) before the texts are refreshed.
        if (SelectedFormat is not ("ZIP" or "UUPG") && EncryptionMode == ArchiveEncryptionMode.WindowsZipCrypto)
            EncryptionComboBox.SelectedIndex = 0;
        UpdateFormatInfo();
        // Keeps the folder and name but swaps the extension, e.g. "C:\Work\Report.zip" becomes
        // "C:\Work\Report.tar.gz" when TAR.GZ is chosen.
        if (!string.IsNullOrWhiteSpace(OutputTextBox.Text))
            OutputTextBox.Text = ChangeArchiveExtension(OutputTextBox.Text, GetExtension());

        // The approval checkbox is forced to match the format, overwriting any earlier manual
        // choice. The password checkbox is cleared for formats without password support, so
        // UsePassword cannot stay true while hidden.
        var approvalFormat = SelectedFormat == "UUPG";
        var passwordFormat = SelectedFormat is "ZIP" or "JAR";
        ApprovalCheckBox.Visibility = approvalFormat && _approvalAvailable ? Visibility.Visible : Visibility.Collapsed;
        ApprovalIdentityText.Visibility = approvalFormat && _approvalAvailable ? Visibility.Visible : Visibility.Collapsed;
        ProtectCheckBox.Visibility = passwordFormat ? Visibility.Visible : Visibility.Collapsed;
        ApprovalCheckBox.IsChecked = approvalFormat && _approvalAvailable;
        if (!passwordFormat) ProtectCheckBox.IsChecked = false;
        UpdateProtectionFields();
    }

    private void ProtectionMode_Changed(object sender, RoutedEventArgs e) => UpdateProtectionFields();

    private void EncryptionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against the event arriving before FormatInfoText has been assigned.
        if (FormatInfoText is null) return;
        UpdateFormatInfo();
        UpdateProtectionFields();
    }

    private void UpdateFormatInfo()
    {
        if (FormatInfoText is null) return;
        // The text depends on the format and, for ZIP and the email-protected ZIP, on the
        // encryption mode, which is why both selection handlers call this.
        FormatInfoText.Text = SelectedFormat switch
        {
            "UPG" => "UPG Ultra uses solid LZMA2 compression, a 64 MB dictionary, maximum fast bytes and compressed headers. Similar files are grouped for a stronger compression ratio.",
            "UUPG" => EncryptionMode == ArchiveEncryptionMode.WindowsZipCrypto
                ? "A standard ZIP with an open access-request page and legacy ZipCrypto payloads. After approval, supported Windows Explorer builds can ask for the revealed password without another archiver."
                : "A standard ZIP with an open access-request page and AES-256 encrypted files. After approval, the recipient enters the revealed password in WinRAR, 7-Zip or Upgrade RAR.",
            "ZIP" => EncryptionMode == ArchiveEncryptionMode.WindowsZipCrypto
                ? "Windows-compatible ZIP uses exact PKZIP Traditional Encryption (ZipCrypto). It is weaker than AES-256, filenames remain visible, and Microsoft does not guarantee encrypted ZIP support on every Windows build."
                : "ZIP is the best choice for sharing with almost any device and supports AES-256 protection.",
            "JAR" => "JAR is a ZIP-compatible container commonly used by Java applications.",
            "TAR.GZ" => "TAR.GZ is ideal for source code, server files and efficient backups.",
            "TAR" => "TAR preserves a project tree without compression and is common on servers.",
            "ISO" => "ISO creates a disc image that can be mounted directly in Windows.",
            _ => "Choose an archive format."
        };
    }

    private void UpdateProtectionFields()
    {
        if (ProtectionFields is null) return;
        var approvalFormat = SelectedFormat == "UUPG";
        // The pattern 'or' belongs to the is-expression, so this reads as UsePassword && (format
        // is ZIP or JAR).
        var passwordFormat = UsePassword && SelectedFormat is "ZIP" or "JAR";
        var showProtection = approvalFormat || passwordFormat;
        ProtectionFields.IsEnabled = showProtection;
        ProtectionFields.Visibility = showProtection ? Visibility.Visible : Visibility.Collapsed;
        PasswordFields.Visibility = passwordFormat ? Visibility.Visible : Visibility.Collapsed;
        // The encryption choice is offered for the email-protected format and for
        // password-protected ZIP but not JAR. The owner email field appears only for password
        // archives.
        EncryptionMethodFields.Visibility = approvalFormat || (passwordFormat && SelectedFormat == "ZIP") ? Visibility.Visible : Visibility.Collapsed;
        OwnerEmailFields.Visibility = passwordFormat ? Visibility.Visible : Visibility.Collapsed;
        // The note follows the encryption mode alone, even when the fields around it are
        // collapsed.
        ProtectionNoteText.Text = EncryptionMode == ArchiveEncryptionMode.WindowsZipCrypto
            ? "ZipCrypto maximizes compatibility with the Windows password prompt but is legacy protection. Filenames and the Archive ID remain visible; the password is never stored in the archive or email."
            : "The email and Archive ID are stored as visible archive metadata so recipients can request access. The password is never stored.";
    }

    /// <summary>
    /// The email-protected format writes a plain .zip file, and any unrecognized code also falls
    /// back to .zip.
    /// </summary>
    private string GetExtension() => SelectedFormat switch
    {
        "UPG" => ".upg",
        "UUPG" => ".zip",
        "JAR" => ".jar",
        "TAR.GZ" => ".tar.gz",
        "TAR" => ".tar",
        "ISO" => ".iso",
        _ => ".zip"
    };

    /// <summary>
    /// The labels and patterns mirror GetExtension, so the save dialog filters on the same
    /// extension it proposes.
    /// </summary>
    private string GetFilter() => SelectedFormat switch
    {
        "UPG" => "Upgrade UPG archive|*.upg",
        "UUPG" => "Email-protected ZIP archive|*.zip",
        "JAR" => "Java archive|*.jar",
        "TAR.GZ" => "TAR.GZ archive|*.tar.gz",
        "TAR" => "TAR archive|*.tar",
        "ISO" => "ISO disc image|*.iso",
        _ => "ZIP archive|*.zip"
    };

    private static string ChangeArchiveExtension(string path, string extension)
    {
        // ".tar.gz" is cut as a whole, seven characters, because GetFileNameWithoutExtension would
        // strip only ".gz". For example, "C:\a\b.tar.gz" becomes "C:\a\b" before the new extension
        // is appended.
        string withoutExtension = path.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)
            ? path[..^7]
            : Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path));
        return withoutExtension + extension;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Every source must still exist when Create is clicked, since files can be moved or
        // deleted after being added.
        if (_sourcePaths.Count == 0 || _sourcePaths.Any(path => !File.Exists(path) && !Directory.Exists(path)))
        {
            System.Windows.MessageBox.Show(this, "Add at least one valid file or folder.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Rejects paths ending in a separator, e.g. "C:\Work\", for which GetFileName returns an
        // empty string.
        if (string.IsNullOrWhiteSpace(OutputPath) || string.IsNullOrWhiteSpace(Path.GetFileName(OutputPath)))
        {
            System.Windows.MessageBox.Show(this, "Choose where to save the archive.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (UsePassword)
        {
            if (SelectedFormat is not ("ZIP" or "JAR"))
            {
                System.Windows.MessageBox.Show(this, "Password protection is currently available for ZIP/JAR archives.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Length counts UTF-16 code units, so ten characters is the minimum accepted.
            if (ArchivePassword.Length < 10)
            {
                System.Windows.MessageBox.Show(this, "Use a password with at least 10 characters.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
                PasswordBox.Focus();
                return;
            }
            if (!string.Equals(ArchivePassword, ConfirmPasswordBox.Password, StringComparison.Ordinal))
            {
                System.Windows.MessageBox.Show(this, "The two passwords do not match.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
                ConfirmPasswordBox.Focus();
                return;
            }
            // The owner email is optional and is checked only when something other than whitespace
            // was entered.
            if (!string.IsNullOrWhiteSpace(AccessOwnerEmail) && !MailAddress.TryCreate(AccessOwnerEmail, out _))
            {
                System.Windows.MessageBox.Show(this, "Enter a valid owner email address or leave the field empty.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
                OwnerEmailTextBox.Focus();
                return;
            }
        }
        // ZipCrypto is accepted only for ZIP and the email-protected ZIP, the same rule
        // FormatComboBox_SelectionChanged enforces by resetting the choice to AES-256.
        if (EncryptionMode == ArchiveEncryptionMode.WindowsZipCrypto && SelectedFormat is not ("ZIP" or "UUPG"))
        {
            System.Windows.MessageBox.Show(this, "Windows Explorer compatibility is available only for ZIP archives.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (SelectedFormat == "UUPG" && !_approvalAvailable)
        {
            System.Windows.MessageBox.Show(this, "Email-protected ZIP archives require Pro Annual.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult closes the modal window, and ShowDialog returns this value to the
        // caller.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
