/*
 * Builds an Avalonia desktop window in code and lets it act on a keystore through a view model,
 * which holds the open keystore, the selected entry, the status text and the activity log. Each
 * menu or toolbar action collects its input through file pickers and dialogs, then awaits one or
 * more view-model calls with the shared shutdown token. It clears any password arrays and redraws
 * the alias list, details pane, status line and log from view-model state. Handlers catch their
 * own exceptions and show them through ShowErrorAsync, and RunUiActionAsync logs anything that
 * still escapes. After each reload, RefreshAliases works out the selection again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AndroidKeystoreManager.Core;

namespace AndroidKeystoreManager.App;

/// <summary>
/// The window keeps no keystore data of its own; every refresh reads the current keystore,
/// selection, status and log back from the view model.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// Items are KeystoreEntry objects, and the selection handler in the constructor passes the
    /// chosen one to the view model.
    /// </summary>
    private readonly ListBox _aliasList = new();
    private readonly TextBlock _details = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new();
    /// <summary>
    /// A read-only, multi-line copy of the view model's ActivityLog, replaced as a whole on every
    /// RefreshStatus.
    /// </summary>
    private readonly TextBox _activity = new() { AcceptsReturn = true, IsReadOnly = true };
    private readonly TextBox _searchBox = new() { Watermark = "Search aliases, subject, organization, fingerprint" };
    /// <summary>
    /// Checked at start and read only by Open and by drag-and-drop; Create and Add Alias always
    /// reopen the keystore as writable.
    /// </summary>
    private readonly CheckBox _readOnly = new() { Content = "Read only", IsChecked = true };
    /// <summary>
    /// One token passed to every view-model call made from this window.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();

    public MainWindow(MainWindowViewModel viewModel)
    {
        // Assigned before BuildLayout runs, because BuildLayout calls ShowWelcome, which reads the
        // view model for the status line.
        _viewModel = viewModel;
        Title = "Android Keystore Manager";
        Width = 1180;
        Height = 760;
        MinWidth = 920;
        MinHeight = 620;
        Content = BuildLayout();
        // RefreshAliases raises this too when it sets SelectedItem, possibly first with null, but
        // it sets the entry it chose last, so the view model ends on that entry.
        _aliasList.SelectionChanged += (_, _) =>
        {
            _viewModel.Select(_aliasList.SelectedItem as KeystoreEntry);
            RefreshDetails();
        };
        // Each keystroke filters the list again and may move the selection to the first entry that
        // matches.
        _searchBox.TextChanged += (_, _) => RefreshAliases();
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    /// <summary>
    /// A DockPanel docks children in the order they are added, so the status bar, added first,
    /// spans the full bottom edge, and the grid, added last, fills the remaining space.
    /// </summary>
    private Control BuildLayout()
    {
        var layout = new DockPanel();

        _status.Padding = new Thickness(10, 6);
        DockPanel.SetDock(_status, Dock.Bottom);
        layout.Children.Add(_status);

        var menu = new Menu
        {
            ItemsSource = new[]
            {
                MenuItem("File", ActionItem("Open Keystore", OpenAsync, new KeyGesture(Key.O, KeyModifiers.Control)),
                    ActionItem("Create Keystore", CreateAsync, new KeyGesture(Key.N, KeyModifiers.Control)), ActionItem("Export Certificate", ExportAsync),
                    ActionItem("Convert Keystore", ConvertAsync)),
                MenuItem("Keystore", ActionItem("Add Alias", AddAliasAsync), ActionItem("Delete Alias", DeleteAliasAsync), ActionItem("Change Password", ChangePasswordAsync)),
                MenuItem("Android", ActionItem("Validate Signing Key", ValidateAsync), ActionItem("Copy SHA-1", () => CopyAsync(() => _viewModel.GetSigningInfo().Sha1, "SHA-1 fingerprint copied.")),
                    ActionItem("Copy SHA-256", () => CopyAsync(() => _viewModel.GetSigningInfo().Sha256, "SHA-256 fingerprint copied.")),
                    ActionItem("Copy Signing Summary", () => CopyAsync(() => _viewModel.GetSigningInfo().ToSummary(), "Android signing summary copied."))),
                MenuItem("Tools", ActionItem("Detect Java / Android Tools", DetectToolsAsync))
            }
        };
        DockPanel.SetDock(menu, Dock.Top);
        layout.Children.Add(menu);

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(10) };
        // A menu item's hot key works only once its menu has been opened, so the toolbar buttons,
        // shown from the start, carry the same gestures.
        toolbar.Children.Add(Button("Open", OpenAsync, new KeyGesture(Key.O, KeyModifiers.Control)));
        toolbar.Children.Add(Button("Create", CreateAsync, new KeyGesture(Key.N, KeyModifiers.Control)));
        toolbar.Children.Add(Button("Add Alias", AddAliasAsync));
        toolbar.Children.Add(Button("Export", ExportAsync));
        toolbar.Children.Add(Button("Validate", ValidateAsync));
        toolbar.Children.Add(_readOnly);
        DockPanel.SetDock(toolbar, Dock.Top);
        layout.Children.Add(toolbar);

        // The 300-pixel left column holds search and aliases, the star column holds details, and
        // the 170-pixel bottom row holds the activity log across both columns.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("300,*"), RowDefinitions = new RowDefinitions("*,170") };
        layout.Children.Add(body);

        var left = new DockPanel { Margin = new Thickness(10, 0, 6, 10) };
        DockPanel.SetDock(_searchBox, Dock.Top);
        left.Children.Add(_searchBox);
        _aliasList.Margin = new Thickness(0, 8, 0, 0);
        // A null entry gets an empty line; otherwise the badge comes before the alias, so a
        // private-key alias "upload" shows as "[Key] upload".
        _aliasList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<KeystoreEntry>((entry, _) =>
        {
            var text = entry is null ? string.Empty : EntryBadge(entry.EntryType) + " " + entry.Alias;
            return new TextBlock { Text = text, Margin = new Thickness(4) };
        });
        left.Children.Add(_aliasList);
        Grid.SetColumn(left, 0);
        body.Children.Add(left);

        var details = new ScrollViewer { Content = _details, Margin = new Thickness(6, 0, 10, 10) };
        Grid.SetColumn(details, 1);
        body.Children.Add(details);

        _activity.Margin = new Thickness(10);
        Grid.SetRow(_activity, 1);
        Grid.SetColumnSpan(_activity, 2);
        body.Children.Add(_activity);

        ShowWelcome();
        return layout;
    }

    private static MenuItem MenuItem(string header, params MenuItem[] items)
        => new() { Header = header, ItemsSource = items };

    /// <summary>
    /// The header also serves as the action name in the crash log if the action throws.
    /// </summary>
    private static MenuItem ActionItem(string header, Func<Task> action, KeyGesture? gesture = null)
    {
        var item = new MenuItem { Header = header };
        if (gesture is not null)
            item.HotKey = gesture;
        // The click handler is an async lambda on an event, so an exception rethrown by
        // RunUiActionAsync goes to the UI thread's unhandled-exception path rather than to any
        // caller.
        item.Click += async (_, _) => await RunUiActionAsync(header, action);
        return item;
    }

    /// <summary>
    /// With no gesture, HotKey is null and the button has no shortcut.
    /// </summary>
    private static Button Button(string text, Func<Task> action, KeyGesture? gesture = null)
    {
        var button = new Button { Content = text, MinWidth = 92, HotKey = gesture };
        button.Click += async (_, _) => await RunUiActionAsync(text, action);
        return button;
    }

    /// <summary>
    /// Every action wired here catches inside its own try, so this sees only what escapes those,
    /// such as a failure while the error dialog is being shown. That is logged as fatal before
    /// being rethrown.
    /// </summary>
    private static async Task RunUiActionAsync(string actionName, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            CrashLogger.LogFatal($"Unhandled UI action exception: {actionName}.", exception);
            throw;
        }
    }

    /// <summary>
    /// Cancelling either the file picker or the password prompt returns with nothing changed.
    /// Otherwise the keystore is opened, the password array is cleared, and the list is rebuilt.
    /// </summary>
    private async Task OpenAsync()
    {
        try
        {
            var path = await PickOpenFileAsync("Open keystore", ["*.jks", "*.keystore", "*.p12", "*.pfx"]);
            if (path is null)
                return;
            var password = await PasswordDialog.ShowAsync(this, "Open Keystore", "Keystore password");
            if (password is null)
                return;
            // IsChecked is a nullable bool, so "== true" treats an indeterminate box the same as
            // unchecked and opens the keystore as writable.
            await _viewModel.OpenAsync(path, password, _readOnly.IsChecked == true, _shutdown.Token);
            SensitiveData.Clear(password);
            RefreshAliases();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async Task CreateAsync()
    {
        try
        {
            // After creation, the new file is reopened as writable with the password from the
            // request, which makes it the current keystore whatever the read-only box shows.
            var request = await CreateAliasDialog.ShowCreateAsync(this);
            if (request is null)
                return;
            await _viewModel.CreateAsync(request, _shutdown.Token);
            await _viewModel.OpenAsync(request.Path, request.KeystorePassword, false, _shutdown.Token);
            RefreshAliases();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    /// <summary>
    /// Asks for the password before the alias details. After adding the alias, it reopens the same
    /// path with that password as writable, so the new alias appears in the list.
    /// </summary>
    private async Task AddAliasAsync()
    {
        try
        {
            var password = await PasswordDialog.ShowAsync(this, "Add Alias", "Current keystore password");
            if (password is null)
                return;
            var request = await CreateAliasDialog.ShowAliasAsync(this);
            if (request is null)
                return;
            await _viewModel.AddAliasAsync(password, request, _shutdown.Token);
            await _viewModel.OpenAsync(_viewModel.CurrentKeystore!.Path, password, false, _shutdown.Token);
            SensitiveData.Clear(password);
            RefreshAliases();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    /// <summary>
    /// The password is declared outside the try so that the finally block clears it on every exit:
    /// cancel, failure or success.
    /// </summary>
    private async Task DeleteAliasAsync()
    {
        char[]? password = null;
        try
        {
            CrashLogger.Log("Delete alias UI operation started.");
            // Checked before any prompt, so with nothing selected the user sees the error dialog
            // without being asked to confirm.
            var selected = _viewModel.SelectedEntry ?? throw new UserSafeException("Select an alias before deleting.");
            CrashLogger.Log("Delete alias confirmation requested.", $"Alias={selected.Alias}");
            var confirmation = await TextPromptDialog.ShowAsync(
                this,
                "Delete Alias",
                $"Type \"{selected.Alias}\" to permanently delete this alias after a backup is created.");
            // The match is ordinal and case-sensitive, and a cancelled prompt never equals the
            // alias. For alias "upload", typing "Upload" returns silently without deleting.
            if (!string.Equals(selected.Alias, confirmation, StringComparison.Ordinal))
                return;
            CrashLogger.Log("Delete alias confirmation accepted.", $"Alias={selected.Alias}");
            password = await PasswordDialog.ShowAsync(this, "Delete Alias", "Current keystore password");
            if (password is null)
                return;
            // The path and read-only flag are captured before deletion so that the reload reopens
            // the same file in the same mode.
            var current = _viewModel.CurrentKeystore ?? throw new UserSafeException("Open a keystore before deleting an alias.");
            var keystorePath = current.Path;
            CrashLogger.Log("Delete alias invoking service.", $"Keystore={keystorePath}{Environment.NewLine}Alias={selected.Alias}");
            await _viewModel.DeleteSelectedAsync(password, _shutdown.Token);
            CrashLogger.Log("Delete alias reloading keystore.", $"Keystore={keystorePath}");
            await _viewModel.OpenAsync(keystorePath, password, current.IsReadOnly, _shutdown.Token);
            // The deleted alias is no longer in the reloaded keystore, so the selection moves
            // before the list is rebuilt.
            _viewModel.SelectFirstAvailableEntry();
            RefreshAliases();
            CrashLogger.Log("Delete alias UI operation completed.", $"Keystore={keystorePath}{Environment.NewLine}DeletedAlias={selected.Alias}");
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
        finally
        {
            SensitiveData.Clear(password);
        }
    }

    private async Task ExportAsync()
    {
        try
        {
            var selected = _viewModel.SelectedEntry ?? throw new UserSafeException("Select an alias before exporting.");
            var destination = await PickSaveFileAsync("Export certificate", selected.Alias + ".pem");
            if (destination is null)
                return;
            var password = await PasswordDialog.ShowAsync(this, "Export Certificate", "Keystore password");
            if (password is null)
                return;
            // The extension picks the format without regard to case: "upload.pem" or "upload.PEM"
            // gives PEM, and any other name, such as "upload.cer", gives DER.
            var format = destination.EndsWith(".pem", StringComparison.OrdinalIgnoreCase)
                ? CertificateExportFormat.Pem
                : CertificateExportFormat.Der;
            await _viewModel.ExportSelectedAsync(password, destination, format, _shutdown.Token);
            SensitiveData.Clear(password);
            // Export does not change the entries, so only the status line and log are redrawn.
            RefreshStatus();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async Task ChangePasswordAsync()
    {
        try
        {
            var current = await PasswordDialog.ShowAsync(this, "Change Password", "Current keystore password");
            // Both prompts are shown before the null check, so the second appears even if the
            // first is cancelled. If either returns null, nothing is changed.
            var next = await PasswordDialog.ShowAsync(this, "Change Password", "New keystore password");
            if (current is null || next is null)
                return;
            await _viewModel.ChangePasswordAsync(current, next, _shutdown.Token);
            SensitiveData.Clear(current);
            SensitiveData.Clear(next);
            RefreshStatus();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async Task ConvertAsync()
    {
        try
        {
            var source = _viewModel.CurrentKeystore ?? throw new UserSafeException("Open a keystore before converting.");
            // Jks converts to Pkcs12, and every other type, Pkcs12 included, converts to Jks. For
            // "/keys/release.jks" the suggested save name is "release.p12".
            var destinationType = source.Type == KeystoreType.Jks ? KeystoreType.Pkcs12 : KeystoreType.Jks;
            var destination = await PickSaveFileAsync("Convert keystore", Path.GetFileNameWithoutExtension(source.Path) + (destinationType == KeystoreType.Pkcs12 ? ".p12" : ".jks"));
            if (destination is null)
                return;
            var sourcePassword = await PasswordDialog.ShowAsync(this, "Convert Keystore", "Current keystore password");
            var destinationPassword = await PasswordDialog.ShowAsync(this, "Convert Keystore", "Destination keystore password");
            if (sourcePassword is null || destinationPassword is null)
                return;
            await _viewModel.ConvertAsync(sourcePassword, destination, destinationType, destinationPassword, _shutdown.Token);
            SensitiveData.Clear(sourcePassword);
            SensitiveData.Clear(destinationPassword);
            // The converted file is not opened; the source keystore stays current, so only the
            // status and log are redrawn.
            RefreshStatus();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async Task ValidateAsync()
    {
        try
        {
            // Runs synchronously against the selected entry; any exception it throws reaches the
            // error dialog below.
            var validation = _viewModel.ValidateSelected();
            // Each check line starts with OK if it passed, WARN if it failed as a warning, and
            // FAIL otherwise, for example "WARN Validity: ...". The closing sentence depends only
            // on HasFatalErrors, so warnings alone still end with "appears suitable".
            var text = "Android Signing Validation" + Environment.NewLine + Environment.NewLine +
                string.Join(Environment.NewLine, validation.Checks.Select(check => $"{(check.Passed ? "OK" : check.IsWarning ? "WARN" : "FAIL")} {check.Name}: {check.Message}")) +
                Environment.NewLine + Environment.NewLine +
                (validation.HasFatalErrors ? "Signing key has issues that should be resolved." : "Signing key appears suitable for Android application signing.");
            await MessageDialog.ShowAsync(this, "Validation", text);
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async Task DetectToolsAsync()
    {
        try
        {
            // The view model's text is shown exactly as returned.
            await MessageDialog.ShowAsync(this, "Development Tools", await _viewModel.DetectToolsAsync(_shutdown.Token));
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async Task CopyAsync(Func<string> text, string message)
    {
        try
        {
            // The text is read inside the try, so a missing keystore or alias gives the error
            // dialog. When there is no top-level or clipboard, nothing is copied and the status
            // line is left unchanged.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(text());
                _status.Text = message;
            }
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private void RefreshAliases()
    {
        // With no keystore open, this falls back to an empty list, so the list, details and status
        // are still refreshed.
        IEnumerable<KeystoreEntry> entries = _viewModel.CurrentKeystore?.Entries ?? Array.Empty<KeystoreEntry>();
        var search = _searchBox.Text;
        // An empty or whitespace-only search shows every entry. Otherwise the text is matched
        // case-insensitively as a substring of the alias, subject, SHA-1 or SHA-256, and an entry
        // without a certificate can match only by alias.
        if (!string.IsNullOrWhiteSpace(search))
        {
            entries = entries.Where(entry => entry.Alias.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (entry.Certificate?.Subject.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (entry.Certificate?.Fingerprints.Sha1.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (entry.Certificate?.Fingerprints.Sha256.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        var list = entries.ToList();
        // The previous selection is kept by alias, ignoring case, if it is still visible.
        // Otherwise the first visible entry is chosen, and an empty list gives null. For example,
        // with "upload" selected, searching "rel" hides it and the first match becomes selected.
        var selected = _viewModel.SelectedEntry is null ? list.FirstOrDefault() : list.FirstOrDefault(entry => entry.Alias.Equals(_viewModel.SelectedEntry.Alias, StringComparison.OrdinalIgnoreCase)) ?? list.FirstOrDefault();
        _viewModel.Select(selected);
        // Selection is cleared before the item source is replaced, and the chosen entry is
        // selected again afterwards.
        _aliasList.SelectedItem = null;
        _aliasList.ItemsSource = list;
        _aliasList.SelectedItem = selected;
        RefreshDetails();
        RefreshStatus();
    }

    /// <summary>
    /// Has three outcomes: with no keystore, the welcome text; with no selected entry or an entry
    /// without a certificate, a prompt to select one; otherwise the full certificate report.
    /// </summary>
    private void RefreshDetails()
    {
        if (_viewModel.CurrentKeystore is null)
        {
            ShowWelcome();
            return;
        }

        var entry = _viewModel.SelectedEntry;
        // The property pattern both rejects a null entry or certificate and binds the certificate
        // for the report below.
        if (entry?.Certificate is not { } certificate)
        {
            _details.Text = "Select an alias to inspect certificate details.";
            return;
        }

        // Dates are shown as yyyy-MM-dd, and the report ends with the keystore path so a copied
        // report names its source file.
        _details.Text =
            $"Alias: {entry.Alias}\nEntry Type: {entry.EntryType}\nCreated: {entry.Created}\nKey Algorithm: {entry.KeyAlgorithm}\nKey Size: {entry.KeySize}\n\n" +
            $"Subject\nCN: {certificate.SubjectParts.CommonName}\nOU: {certificate.SubjectParts.OrganizationalUnit}\nO: {certificate.SubjectParts.Organization}\nL: {certificate.SubjectParts.Locality}\nST: {certificate.SubjectParts.State}\nC: {certificate.SubjectParts.Country}\n\n" +
            $"Issuer\n{certificate.Issuer}\n\n" +
            $"Validity\nValid From: {certificate.NotBefore:yyyy-MM-dd}\nValid Until: {certificate.NotAfter:yyyy-MM-dd}\nDays Remaining: {certificate.DaysRemaining}\nStatus: {certificate.Status}\n\n" +
            $"Fingerprints\nSHA-1: {certificate.Fingerprints.Sha1}\nSHA-256: {certificate.Fingerprints.Sha256}\nMD5 (legacy/insecure): {certificate.Fingerprints.Md5}\n\n" +
            $"Android Signing\nDistinguished Name: {certificate.Subject}\nSerial Number: {certificate.SerialNumber}\nKeystore: {_viewModel.CurrentKeystore.Path}";
    }

    private void ShowWelcome()
    {
        _details.Text =
            "Android Keystore Manager\n\n" +
            "Open or create an Android signing keystore to inspect aliases, copy SHA-1/SHA-256 fingerprints, validate signing suitability, and perform backed-up edits.\n\n" +
            "Important: Android application signing keys should be backed up securely. Losing a production signing key can prevent future application updates.";
        // Refreshes the status line too, so an empty view-model status and log are shown before
        // any keystore is opened.
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        var info = _viewModel.CurrentKeystore;
        // With a keystore open, this reads, for example, "release.jks | Jks | 2 aliases | READ
        // ONLY | " followed by the view-model status; without one, only the view-model status
        // appears.
        _status.Text = info is null ? _viewModel.Status : $"{info.FileName} | {info.Type} | {info.Entries.Count} aliases | {(info.IsReadOnly ? "READ ONLY" : "Writable")} | {_viewModel.Status}";
        _activity.Text = _viewModel.ActivityLog;
    }

    /// <summary>
    /// Uses only the first dropped file, and items without a local file path are ignored. It
    /// follows the read-only box just as Open does, and the password is cleared in finally whether
    /// opening succeeds or fails.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs args)
    {
        var path = args.Data.GetFiles()?.FirstOrDefault()?.TryGetLocalPath();
        if (path is null)
            return;
        var password = await PasswordDialog.ShowAsync(this, "Open Keystore", "Keystore password");
        if (password is null)
            return;
        try
        {
            await _viewModel.OpenAsync(path, password, _readOnly.IsChecked == true, _shutdown.Token);
            RefreshAliases();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
        finally
        {
            SensitiveData.Clear(password);
        }
    }

    /// <summary>
    /// Allows a single file. Returns null when the picker is cancelled or the chosen item has no
    /// local path.
    /// </summary>
    private async Task<string?> PickOpenFileAsync(string title, IReadOnlyList<string> patterns)
    {
        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Keystores") { Patterns = patterns }]
        });
        return result.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// Returns null if the dialog is cancelled or the file has no local path; callers treat null as
    /// "do nothing".
    /// </summary>
    private async Task<string?> PickSaveFileAsync(string title, string suggestedName)
    {
        var result = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName
        });
        return result?.TryGetLocalPath();
    }

    /// <summary>
    /// Logs the exception as handled first. A UserSafeException shows its own message and its
    /// TechnicalDetails, falling back to its message; any other exception shows a generic message
    /// with its own message as the technical detail. The status line then takes the short message.
    /// </summary>
    private async Task ShowErrorAsync(Exception exception)
    {
        CrashLogger.LogHandled("Error dialog shown.", exception);
        var message = exception is UserSafeException safe ? safe.Message : "An unexpected error occurred.";
        var technical = exception is UserSafeException userSafe ? userSafe.TechnicalDetails ?? exception.Message : exception.Message;
        await MessageDialog.ShowAsync(
            this,
            "Error",
            $"{message}{Environment.NewLine}{Environment.NewLine}" +
            $"Technical details:{Environment.NewLine}{technical}{Environment.NewLine}{Environment.NewLine}" +
            $"Crash log:{Environment.NewLine}{CrashLogger.CrashLogPath}");
        _status.Text = message;
    }

    /// <summary>
    /// Any entry type other than a private key or trusted certificate is labelled "[Entry]".
    /// </summary>
    private static string EntryBadge(KeystoreEntryType type) => type switch
    {
        KeystoreEntryType.PrivateKey => "[Key]",
        KeystoreEntryType.TrustedCertificate => "[Cert]",
        _ => "[Entry]"
    };
}
