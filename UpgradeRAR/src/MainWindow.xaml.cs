/*
 * Runs the archive window and the Explorer menu commands: each action goes through ArchiveService
 * to list, extract and create archives, and through dialogs for passwords, licensing, email
 * verification and mail accounts. The constructor loads the settings, giving a first run a device
 * ID, and evaluates the license against the trial file. Once the window has loaded, it opens an
 * archive passed as the only command-line argument. One AppSettings object is shared by every
 * handler, and any handler that changes it rewrites the whole settings file. Creating archives
 * depends on the license status, while opening and extracting do not.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using FolderDialog = System.Windows.Forms.FolderBrowserDialog;

namespace UpgradeRAR;

public partial class MainWindow : Window
{
    /// <summary>
    /// The settings, the trial file and the mail account store all live in this one folder under
    /// the user's local application data.
    /// </summary>
    private static readonly string SettingsFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Upgrade RAR");
    private static readonly string SettingsPath = Path.Combine(SettingsFolder, "settings.json");
    private static readonly string TrialPath = Path.Combine(SettingsFolder, "trial.dat");
    /// <summary>
    /// The stored mail profile is loaded again each time a mail dialog opens, so a change saved
    /// through the mail sender dialog applies to the next send.
    /// </summary>
    private readonly MailAccountStore _mailStore = new(SettingsFolder);
    private readonly AppSettings _settings;
    /// <summary>
    /// Replaced after a license is activated, and replaced by the reader status whenever the
    /// license dialog closes with archive features still inactive.
    /// </summary>
    private ProLicenseStatus _status;
    /// <summary>
    /// Stays null until an archive has been listed without error; extraction refuses to run while
    /// it is null, and sending passes it on as it is.
    /// </summary>
    private string? _archivePath;

    public MainWindow()
    {
        InitializeComponent();
        _settings = LoadSettings();
        // The key is null until one has been activated; Evaluate also gets the trial file and
        // whether this build is the Pro edition.
        _status = LicenseService.Evaluate(_settings.LicenseKey, TrialPath, EditionInfo.IsPro);
        // This runs before the window is shown, so the license dialog opens without an owner (see
        // ShowOwned).
        if (!_status.IsArchiveFeaturesActive) ShowLicenseDialog();
        else ShowLicenseStatus();
        // The file association's open command passes the archive as the only argument.
        var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
        // Arguments starting with "--" are Explorer commands for HandleShellCommandAsync instead:
        // "app.exe C:\a.zip" opens the archive, while "app.exe --extract C:\a.zip" does not.
        // Opening waits for Loaded so that the listing and any error box appear in a shown window.
        if (args.Length == 1 && !args[0].StartsWith("--", StringComparison.Ordinal))
            Loaded += (_, _) => OpenArchive(args[0]);
    }

    /// <summary>
    /// Runs one Explorer menu command. Returns 0 when done, 1 when it failed and 2 when cancelled.
    /// </summary>
    public async Task<int> HandleShellCommandAsync(string[] args)
    {
        // The first argument is the command, and the rest become absolute paths with blank ones
        // dropped, so ["--send", "a.zip", " "] yields one path and is accepted.
        var paths = args.Skip(1).Where(path => !string.IsNullOrWhiteSpace(path)).Select(Path.GetFullPath).ToArray();
        try
        {
            // Extract and send take exactly one path, while compress and protect take any positive
            // count; every other combination throws and ends as 1. A false result means the user
            // cancelled a dialog, which gives 2. An empty args array also fails here, because
            // args[0] is read inside the try.
            return args[0] switch
            {
                "--extract" when paths.Length == 1 => await ExtractArchiveAsync(paths[0], ExtractFolderBeside(paths[0])) ? 0 : 2,
                "--compress" when paths.Length > 0 => await CompressAsync(paths, false) ? 0 : 2,
                "--protect" when paths.Length > 0 => await CompressAsync(paths, true) ? 0 : 2,
                "--send" when paths.Length == 1 => SendArchive(paths[0]) ? 0 : 2,
                _ => throw new ArgumentException("Unknown command: " + string.Join(" ", args))
            };
        }
        catch (Exception ex)
        {
            // No owner window is given because this can run while the main window is hidden.
            MessageBox.Show(ex.Message, "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Open archive", Filter = ArchiveService.OpenFilter };
        if (dialog.ShowDialog(this) == true) OpenArchive(dialog.FileName);
    }

    private void OpenArchive(string path)
    {
        try
        {
            // The grid, path and title change only after List succeeds, so a failed open leaves
            // the previous archive in place.
            var items = ArchiveService.List(path);
            ItemsGrid.ItemsSource = items;
            // Kept as a full path so that later extraction and sending do not depend on the
            // current directory.
            _archivePath = Path.GetFullPath(path);
            Title = Path.GetFileName(path) + " - " + EditionInfo.Name;
            // Directories are left out of the file count, but their RawSize still enters the byte
            // sum; N0 adds group separators, as in "1,204 files, 3,500,000 bytes".
            StatusText.Text = $"{items.Count(item => !item.IsDirectory):N0} files, {items.Sum(item => item.RawSize):N0} bytes";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "The archive could not be opened", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Extract_Click(object sender, RoutedEventArgs e)
    {
        if (_archivePath is null)
        {
            MessageBox.Show(this, "Open an archive first.", "Upgrade RAR", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Suggests the folder beside the archive, and the user may pick another one.
        using var dialog = new FolderDialog { Description = "Extract to", UseDescriptionForTitle = true, SelectedPath = ExtractFolderBeside(_archivePath) };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        try
        {
            // False means the password prompt was cancelled, so the status text keeps its old
            // value.
            if (await ExtractArchiveAsync(_archivePath, dialog.SelectedPath))
                StatusText.Text = "Extracted to " + dialog.SelectedPath;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "The archive could not be extracted", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Asks for any password on the UI thread first, then extracts on the thread pool so the window
    /// stays responsive. Returns false only when the prompt is cancelled; extraction errors reach
    /// the caller.
    /// </summary>
    private async Task<bool> ExtractArchiveAsync(string path, string destination)
    {
        string? password = null;
        if (ArchiveService.IsEncrypted(path))
        {
            password = AskArchivePassword(path);
            if (password is null) return false;
        }
        await Task.Run(() => ArchiveService.ExtractAll(path, destination, password));
        return true;
    }

    /// <summary>
    /// An "approval" archive on a verified device asks the owner through the access service; any
    /// other protected ZIP asks for the password.
    /// </summary>
    private string? AskArchivePassword(string path)
    {
        var name = Path.GetFileName(path);
        var metadata = ArchiveService.ReadAccessMetadata(path);
        // Approval needs the archive's metadata to name the mode "approval" and an access API
        // base, and needs this device to hold a token; an approval archive on an unverified device
        // falls through to the plain password prompt.
        if (metadata is { AccessMode: "approval", AccessApiBase: not null } && !string.IsNullOrWhiteSpace(_settings.DeviceToken))
        {
            var request = new AccessRequestDialog(name, metadata, _settings.VerifiedEmail ?? "", _settings.DeviceId, _settings.DeviceToken);
            // The unlock secret released through the access request serves as the archive
            // password.
            return ShowOwned(request) == true ? request.UnlockSecret : null;
        }
        // Without metadata, the prompt gets an empty archive ID and owner and no request URL.
        var prompt = new PasswordPromptDialog(name, metadata?.ArchiveId ?? "", metadata?.OwnerEmail ?? "", metadata?.AccessRequestUrl);
        return ShowOwned(prompt) == true ? prompt.ArchivePassword : null;
    }

    private static string ExtractFolderBeside(string archivePath)
    {
        var name = Path.GetFileName(archivePath);
        // Example: "data.tar.gz" loses its last 7 characters to give "data", "photos.zip" gives
        // "photos" and "a.b.rar" gives "a.b", since only the last extension is removed.
        name = name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) ? name[..^7] : Path.GetFileNameWithoutExtension(name);
        return Path.Combine(Path.GetDirectoryName(archivePath)!, name);
    }

    private void Create_Click(object sender, RoutedEventArgs e) => CreateArchive(false);

    private void CreateEmailProtected_Click(object sender, RoutedEventArgs e) => CreateArchive(true);

    private async void CreateArchive(bool startWithEmailProtection)
    {
        if (!CanCreate()) return;
        var dialog = new CreateArchiveDialog(_status.IsApprovalActive, _settings.VerifiedEmail, startWithEmailProtection);
        if (ShowOwned(dialog) != true) return;
        try
        {
            StatusText.Text = "Creating " + Path.GetFileName(dialog.OutputPath) + "…";
            // UUPG with access approval takes the email-protected path, and UUPG without it is
            // written as a ZIP; other formats pass through unchanged. The password is passed only
            // when the dialog's password option is on.
            bool created = dialog.SelectedFormat == "UUPG" && dialog.UseAccessApproval
                ? await CreateEmailProtectedAsync(dialog.SourcePaths, dialog.OutputPath, dialog.EncryptionMode)
                : await CreatePlainAsync(dialog.SourcePaths, dialog.OutputPath, dialog.SelectedFormat == "UUPG" ? "ZIP" : dialog.SelectedFormat,
                    dialog.UsePassword ? dialog.ArchivePassword : null, dialog.EncryptionMode, dialog.AccessOwnerEmail);
            // False comes back when email verification was cancelled.
            StatusText.Text = created ? "Created " + dialog.OutputPath : "Nothing was created.";
            if (created) OpenArchive(dialog.OutputPath);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "The archive could not be created", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Explorer's compress and protect commands always write a ZIP beside the first selected item,
    /// named by ArchiveService.DefaultArchiveName.
    /// </summary>
    private async Task<bool> CompressAsync(string[] paths, bool emailProtection)
    {
        if (!CanCreate()) return false;
        // The protect command offers approval only when the license allows it; otherwise the
        // dialog's choices lead to a plain ZIP or a password ZIP.
        var approval = emailProtection && _status.IsApprovalActive;
        var dialog = new ProtectionOptionsDialog(approval, _settings.VerifiedEmail);
        if (ShowOwned(dialog) != true) return false;
        // Example: a folder C:\Docs\Report and a file C:\Docs\a.txt both give the parent C:\Docs.
        var parent = Directory.Exists(paths[0]) ? Directory.GetParent(paths[0])!.FullName : Path.GetDirectoryName(paths[0])!;
        var output = Path.Combine(parent, ArchiveService.DefaultArchiveName(paths) + ".zip");
        return approval && dialog.UseAccessApproval
            ? await CreateEmailProtectedAsync(paths, output, dialog.EncryptionMode)
            : await CreatePlainAsync(paths, output, "ZIP", dialog.UsePassword ? dialog.ArchivePassword : null,
                dialog.EncryptionMode, dialog.AccessOwnerEmail);
    }

    private bool CanCreate()
    {
        if (_status.IsArchiveFeaturesActive) return true;
        // The window is used as owner only while it is visible, as in ShowOwned, since Explorer
        // commands may run with it hidden.
        MessageBox.Show(IsVisible ? this : null!, "Reader mode opens and extracts archives only.\n\n" + _status.Detail,
            _status.DisplayText, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private static async Task<bool> CreatePlainAsync(string[] sources, string output, string format, string? password,
        ArchiveEncryptionMode encryption, string ownerEmail)
    {
        // A password ZIP with an owner email carries the owner and archive ID for access requests.
        var metadata = password is not null && format == "ZIP" && !string.IsNullOrWhiteSpace(ownerEmail)
            ? ArchiveService.NewMetadata("email", encryption, ownerEmail)
            : null;
        // Runs on the thread pool so the window stays responsive while the archive is written.
        await Task.Run(() => ArchiveService.Create(sources, output, format, password, encryption, metadata));
        return true;
    }

    private async Task<bool> CreateEmailProtectedAsync(string[] sources, string output, ArchiveEncryptionMode encryption)
    {
        // Verification is asked for only when no device token is stored; a stored token is used as
        // it is.
        if (string.IsNullOrWhiteSpace(_settings.DeviceToken) && !VerifyEmail()) return false;
        // The verified email is taken to be present whenever a token is, since VerifyEmail stores
        // both together.
        await ArchiveService.CreateEmailProtectedAsync(sources, output, encryption, _settings.VerifiedEmail!,
            _settings.AccessApiBase, _settings.DeviceId, _settings.DeviceToken!, CancellationToken.None);
        return true;
    }

    private void Send_Click(object sender, RoutedEventArgs e) => SendArchive(_archivePath);

    private bool SendArchive(string? attachmentPath) =>
        ShowOwned(new SendEncryptedArchiveDialog(_mailStore, _mailStore.Load(), attachmentPath)) == true;

    private void MailSender_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new MailAccountDialog(_mailStore.Load());
        if (ShowOwned(dialog) != true) return;
        try
        {
            // Disconnecting takes precedence, and with no profile and no disconnect nothing is
            // written.
            if (dialog.ShouldDisconnect) _mailStore.Clear();
            else if (dialog.ResultProfile is not null) _mailStore.Save(dialog.ResultProfile);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Mail sender could not be saved", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void VerifyEmail_Click(object sender, RoutedEventArgs e)
    {
        if (VerifyEmail()) StatusText.Text = "Verified " + _settings.VerifiedEmail;
    }

    /// <summary>
    /// On success, copies the verified email, name, API base and device token into the settings and
    /// saves them at once, so the verification is kept even if an archive creation that follows
    /// fails.
    /// </summary>
    private bool VerifyEmail()
    {
        var dialog = new AccountDialog(_settings.AccessApiBase, _settings.VerifiedEmail ?? "", _settings.VerifiedName ?? "", _settings.DeviceId);
        if (ShowOwned(dialog) != true) return false;
        _settings.VerifiedEmail = dialog.VerifiedEmail;
        _settings.VerifiedName = dialog.VerifiedDisplayName;
        _settings.AccessApiBase = dialog.VerifiedApiBase;
        _settings.DeviceToken = dialog.DeviceToken;
        SaveSettings();
        return true;
    }

    private void License_Click(object sender, RoutedEventArgs e) => ShowLicenseDialog();

    /// <summary>
    /// An activated key is saved and evaluated again; without one, inactive archive features fall
    /// back to reader mode.
    /// </summary>
    private void ShowLicenseDialog()
    {
        var dialog = new LicenseDialog(_status, _settings.LicenseKey ?? "");
        // Only a confirmed dialog with an activated key changes the settings; otherwise the status
        // stays as it was.
        if (ShowOwned(dialog) == true && dialog.ActivatedLicenseKey is { } key)
        {
            _settings.LicenseKey = key;
            SaveSettings();
            _status = LicenseService.Evaluate(key, TrialPath, EditionInfo.IsPro);
        }
        // Any status still without archive features, such as an expired trial, is shown as reader
        // mode.
        if (!_status.IsArchiveFeaturesActive) _status = LicenseService.ReaderStatus;
        ShowLicenseStatus();
    }

    private void ShowLicenseStatus()
    {
        LicenseStatusText.Text = _status.DisplayText;
        LicenseStatusText.ToolTip = _status.Detail;
    }

    private bool? ShowOwned(Window dialog)
    {
        // WPF refuses an owner window that has not been shown yet, so dialogs opened before the
        // window appears, or during hidden Explorer commands, run unowned.
        if (IsVisible) dialog.Owner = this;
        return dialog.ShowDialog();
    }

    /// <summary>
    /// A missing file or malformed JSON gives default settings, and other read errors propagate. A
    /// new device ID is then written out at once, which also replaces a malformed file.
    /// </summary>
    private static AppSettings LoadSettings()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(SettingsPath)) settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
        }
        catch (JsonException) { }
        settings ??= new AppSettings();
        if (string.IsNullOrWhiteSpace(settings.DeviceId))
        {
            // The "N" format gives 32 hex digits without hyphens.
            settings.DeviceId = Guid.NewGuid().ToString("N");
            SaveSettings(settings);
        }
        return settings;
    }

    private void SaveSettings() => SaveSettings(_settings);

    private static void SaveSettings(AppSettings settings)
    {
        Directory.CreateDirectory(SettingsFolder);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Serialized as the whole settings.json. DeviceId stays fixed once created and is passed to
    /// the account and access dialogs, while DeviceToken and the verified fields are set by email
    /// verification.
    /// </summary>
    private sealed class AppSettings
    {
        public string? LicenseKey { get; set; }
        public string DeviceId { get; set; } = "";
        public string? DeviceToken { get; set; }
        public string? VerifiedEmail { get; set; }
        public string? VerifiedName { get; set; }
        /// <summary>
        /// Keeps the edition's default access API base until a verification replaces it.
        /// </summary>
        public string AccessApiBase { get; set; } = EditionInfo.DefaultAccessApiBase;
    }
}
