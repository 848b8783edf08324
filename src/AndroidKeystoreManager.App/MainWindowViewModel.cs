/*
 * Drives the main window's keystore jobs. OpenAsync reads a keystore into CurrentKeystore. Each
 * edit checks that a keystore is open, and for deletes that an alias is selected, refuses a
 * read-only keystore and backs the file up before the keystore service runs it. Exports,
 * conversions and checks only read, so they skip the backup. The activity log collects these
 * reports and the keytool commands that the host subscribes, under a lock because those can arrive
 * from background work.
 */
using AndroidKeystoreManager.Core;

namespace AndroidKeystoreManager.App;

/// <summary>
/// Holds the open keystore and the selected alias, runs each job through the services, and keeps
/// the status line and the activity log. Passwords are never logged; callers clear them.
/// </summary>
public sealed class MainWindowViewModel
{
    private readonly IKeystoreService _keystores;
    private readonly IKeytoolService _keytool;
    private readonly IBackupService _backups;
    private readonly IAndroidSigningService _signing;
    private readonly AppSettings _settings;
    /// <summary>
    /// Shared by Log and ActivityLog and used as their lock object, since keytool commands may be
    /// logged from other threads.
    /// </summary>
    private readonly List<string> _activity = [];

    public MainWindowViewModel(IKeystoreService keystores, IKeytoolService keytool, IBackupService backups, IAndroidSigningService signing, AppSettings settings)
    {
        _keystores = keystores;
        _keytool = keytool;
        _backups = backups;
        _signing = signing;
        _settings = settings;
    }

    public KeystoreInfo? CurrentKeystore { get; private set; }

    public KeystoreEntry? SelectedEntry { get; private set; }

    public string Status { get; private set; } = "Ready";

    public string ActivityLog
    {
        get
        {
            // Joins a snapshot under the same lock, so a reader never sees the list while Log is
            // adding to it.
            lock (_activity)
                return string.Join(Environment.NewLine, _activity);
        }
    }

    public void Select(KeystoreEntry? entry) => SelectedEntry = entry;

    /// <summary>
    /// Picks the first listed alias, or clears the selection when no keystore is open or the
    /// keystore has no entries.
    /// </summary>
    public void SelectFirstAvailableEntry() => SelectedEntry = CurrentKeystore?.Entries.FirstOrDefault();

    public void Log(string message)
    {
        lock (_activity)
            _activity.Add($"[{DateTimeOffset.Now:HH:mm:ss}] {message}");
    }

    public async Task OpenAsync(string path, char[] password, bool readOnly, CancellationToken cancellationToken)
    {
        try
        {
            // CurrentKeystore changes only on success; a failed open keeps the previous keystore.
            CurrentKeystore = await _keystores.OpenAsync(path, password, readOnly, cancellationToken);
        }
        catch (Exception exception)
        {
            // Only the file name and the service's message are logged, then the exception is
            // rethrown for the window to show.
            Log($"Open failed: {Path.GetFileName(path)}: {exception.Message}");
            throw;
        }

        Report($"Opened {CurrentKeystore.FileName} ({CurrentKeystore.Entries.Count} aliases).");
    }

    public async Task CreateAsync(KeystoreCreateRequest request, CancellationToken cancellationToken)
    {
        // No backup is taken because the file is new, and the created keystore is not opened here.
        await _keystores.CreateAsync(request, cancellationToken);
        Report($"Created {request.Type} keystore {request.Path} with alias {request.Alias}.");
    }

    public async Task AddAliasAsync(char[] password, AliasCreateRequest request, CancellationToken cancellationToken)
    {
        // The backup runs before the edit; if it throws, the keystore file is not touched.
        var keystore = await BackUpWritableAsync("adding an alias", cancellationToken);
        // CurrentKeystore is not refreshed after the edit; the file must be reopened to list the
        // new alias.
        await _keystores.AddAliasAsync(keystore.Path, password, request, cancellationToken);
        Report($"Added alias {request.Alias} to {keystore.FileName}.");
    }

    public async Task DeleteSelectedAsync(char[] password, CancellationToken cancellationToken)
    {
        // The selection is checked before the backup, so a missing alias throws before any backup
        // file is written.
        var alias = RequireSelected("deleting").Alias;
        var keystore = await BackUpWritableAsync("deleting an alias", cancellationToken);
        await _keystores.DeleteAliasAsync(keystore.Path, password, alias, cancellationToken);
        Report($"Deleted alias {alias} from {keystore.FileName}.");
    }

    public async Task ChangePasswordAsync(char[] current, char[] next, CancellationToken cancellationToken)
    {
        // The open KeystoreInfo is kept, so later jobs must be given the new password.
        var keystore = await BackUpWritableAsync("changing its password", cancellationToken);
        await _keystores.ChangeKeystorePasswordAsync(keystore.Path, current, next, cancellationToken);
        Report($"Changed the password of {keystore.FileName}.");
    }

    public async Task ExportSelectedAsync(char[] password, string destination, CertificateExportFormat format, CancellationToken cancellationToken)
    {
        var alias = RequireSelected("exporting").Alias;
        // Exporting only reads the keystore, so it needs no backup and works on a keystore opened
        // read only.
        await _keystores.ExportCertificateAsync(RequireKeystore("exporting").Path, password, alias, destination, format, cancellationToken);
        Report($"Exported the certificate of {alias} as {format} to {destination}.");
    }

    public async Task ConvertAsync(char[] sourcePassword, string destination, KeystoreType destinationType, char[] destinationPassword, CancellationToken cancellationToken)
    {
        var keystore = RequireKeystore("converting");
        // The source is only read, so conversion needs no backup and runs on a read-only keystore;
        // keytool writes the destination file.
        await _keystores.ConvertAsync(keystore.Path, sourcePassword, destination, destinationType, destinationPassword, cancellationToken);
        Report($"Converted {keystore.FileName} to {destinationType} at {destination}.");
    }

    /// <summary>
    /// Validation uses the entry data loaded at open time, not a fresh read of the file.
    /// </summary>
    public KeystoreValidationResult ValidateSelected()
        => _signing.ValidateForAndroid(RequireKeystore("validating"), RequireSelected("validating").Alias);

    public AndroidSigningInfo GetSigningInfo()
        => _signing.CreateSigningInfo(RequireKeystore("copying signing details"), RequireSelected("copying signing details").Alias);

    public async Task<string> DetectToolsAsync(CancellationToken cancellationToken)
    {
        var java = await _keytool.DetectJavaAsync(cancellationToken);
        var sdk = DetectAndroidSdk();
        // Each tool gets a block of lines, and a blank line separates the two blocks.
        var text =
            (java.IsAvailable
                ? $"Java: {java.JavaPath}\nkeytool: {java.KeytoolPath}\nVersion: {java.Version}"
                : "Java was not found. Install a JDK or set JAVA_HOME.") + "\n\n" +
            (sdk.IsAvailable
                ? $"Android SDK: {sdk.SdkPath}\nBuild tools: {sdk.BuildToolsVersion}\napksigner: {sdk.ApkSignerPath}"
                : "No Android SDK was found. Set ANDROID_HOME or ANDROID_SDK_ROOT.");
        // The blank line is replaced first, so blocks join with "; " and lines with ", ". For
        // example, "Java: a\nkeytool: b\n\nAndroid SDK: c" becomes "Java: a, keytool: b; Android
        // SDK: c"; the other order would leave ", , " between blocks.
        Report("Detected tools: " + text.Replace("\n\n", "; ").Replace("\n", ", "));
        return text;
    }

    /// <summary>
    /// The SDK folder comes from ANDROID_HOME, else ANDROID_SDK_ROOT; apksigner is taken from the
    /// newest build-tools version that holds it.
    /// </summary>
    private static AndroidSdkInstallation DetectAndroidSdk()
    {
        // The first variable that names an existing folder wins, so ANDROID_HOME is preferred over
        // ANDROID_SDK_ROOT.
        var sdkPath = new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" }.Select(Environment.GetEnvironmentVariable)
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path));
        if (sdkPath is null)
            return new AndroidSdkInstallation(string.Empty, string.Empty, string.Empty, false);
        var apkSigner = OperatingSystem.IsWindows() ? "apksigner.bat" : "apksigner";
        var buildTools = Path.Combine(sdkPath, "build-tools");
        // Build-tools folders without apksigner are skipped. The rest sort by parsed version, so
        // 34.0.0 beats 9.0.0 numerically, while a name that doesn't parse, such as 34.0.0-rc1,
        // ranks as 0.0.
        var newest = (Directory.Exists(buildTools) ? Directory.GetDirectories(buildTools) : [])
            .Where(folder => File.Exists(Path.Combine(folder, apkSigner)))
            .OrderByDescending(folder => Version.TryParse(Path.GetFileName(folder), out var version) ? version : new Version())
            .FirstOrDefault();
        // An SDK without apksigner still counts as available, with an empty apksigner path and
        // build-tools version.
        return newest is null
            ? new AndroidSdkInstallation(sdkPath, string.Empty, string.Empty, true)
            : new AndroidSdkInstallation(sdkPath, Path.Combine(newest, apkSigner), Path.GetFileName(newest), true);
    }

    private void Report(string message)
    {
        // Sets the status line and adds the same text to the activity log.
        Status = message;
        Log(message);
    }

    private KeystoreInfo RequireKeystore(string action)
        => CurrentKeystore ?? throw new UserSafeException($"Open a keystore before {action}.");

    private KeystoreEntry RequireSelected(string action)
    {
        // The keystore check runs first, so with nothing open the message asks to open a keystore
        // rather than to select an alias.
        RequireKeystore(action);
        return SelectedEntry ?? throw new UserSafeException($"Select an alias before {action}.");
    }

    /// <summary>
    /// Edits that change the open file are refused while it is read only, and run only after the
    /// file is backed up and the backups are rotated.
    /// </summary>
    private async Task<KeystoreInfo> BackUpWritableAsync(string action, CancellationToken cancellationToken)
    {
        var keystore = RequireKeystore(action);
        // Read only is the flag chosen at open time, not a file attribute.
        if (keystore.IsReadOnly)
            throw new UserSafeException($"The keystore is open read only. Clear Read only and open it again before {action}.");
        var backup = await _backups.CreateBackupAsync(keystore.Path, cancellationToken);
        // Rotation uses the BackupLimit from settings and runs only after the new backup has been
        // written.
        await _backups.RotateBackupsAsync(keystore.Path, _settings.BackupLimit, cancellationToken);
        // The test suite checks this exact text with the backup's path.
        Log($"Backup created: {backup.BackupPath}");
        return keystore;
    }
}
