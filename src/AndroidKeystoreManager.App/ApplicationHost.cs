/*
 * Starts the Avalonia desktop app. The Fluent theme is added at initialization. Once the framework
 * is ready, the main window gets a view model wired to the real keytool, keystore, backup and
 * signing services.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using AndroidKeystoreManager.Core;
using AndroidKeystoreManager.Infrastructure;

namespace AndroidKeystoreManager.App;

public sealed class ApplicationHost : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window; under any other lifetime nothing is
        // shown.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(CreateViewModel());
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Joins the real services; every keytool command, with its passwords masked, goes into the
    /// view model's activity log.
    /// </summary>
    public static MainWindowViewModel CreateViewModel()
    {
        // One keytool instance is shared by the keystore service, the signing service and the view
        // model, so the single subscription below logs commands from all of them.
        var keytool = new KeytoolService();
        var certificates = new CertificateService();
        var viewModel = new MainWindowViewModel(
            new KeystoreService(keytool, certificates),
            keytool,
            new BackupService(),
            new AndroidSigningService(keytool, certificates),
            AppSettings.Default);
        keytool.CommandExecuted += viewModel.Log;
        return viewModel;
    }
}
