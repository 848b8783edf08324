/*
 * Drives the main window on the headless platform, with ApplicationHost registered as the test
 * application by the assembly attribute. Input arrives through DragDrop and raised routed Click
 * events. Dispatcher.UIThread.RunJobs then drains queued UI work, so dialogs opened by the
 * handlers appear in OwnedWindows before the asserts. The drop test fills in and confirms the
 * password dialog, then waits off the UI thread for the asynchronous open to set CurrentKeystore.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AndroidKeystoreManager.App;

[assembly: AvaloniaTestApplication(typeof(ApplicationHost))]

namespace AndroidKeystoreManager.Tests;

/// <summary>
/// MainWindow on Avalonia's headless platform: the user's clicks and drops as the window gets them.
/// </summary>
public sealed class MainWindowTests
{
    [AvaloniaFact]
    public async Task Drop_AsksForThePasswordAndOpensTheDroppedKeystore()
    {
        var path = Path.Combine(TestKeystores.NewFolder(), "dropped.jks");
        await TestKeystores.CreateOpenAsync(TestKeystores.Request(path));
        var viewModel = ApplicationHost.CreateViewModel();
        var window = new MainWindow(viewModel);
        window.Show();
        var data = new DataObject();
        data.Set(DataFormats.Files, new[] { await window.StorageProvider.TryGetFileFromPathAsync(path) });

        // DragEnter comes before Drop, as in a real drag, at a point inside the shown window.
        window.DragDrop(new Point(600, 300), RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(new Point(600, 300), RawDragEventType.Drop, data, DragDropEffects.Copy);
        Dispatcher.UIThread.RunJobs();
        var dialog = Assert.Single(window.OwnedWindows);
        Assert.Equal("Open Keystore", dialog.Title);
        dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = TestKeystores.Password;
        Click(dialog.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, "OK")));
        // Spinning on a pool thread leaves the UI thread free. SpinUntil returns false on timeout
        // instead of throwing, so a timeout surfaces as a failure on the next line.
        await Task.Run(() => SpinWait.SpinUntil(() => viewModel.CurrentKeystore is not null, TimeSpan.FromSeconds(30)));

        Assert.Equal("release", Assert.Single(viewModel.CurrentKeystore!.Entries).Alias);
    }

    [AvaloniaFact]
    public void CopySha1_WithNoKeystoreOpenShowsTheErrorDialog()
    {
        var window = new MainWindow(ApplicationHost.CreateViewModel());
        window.Show();

        // Walks each top-level menu's direct items. Single demands exactly one "Copy SHA-1" entry.
        Click(window.GetLogicalDescendants().OfType<Menu>().Single().Items.OfType<MenuItem>().SelectMany(menu => menu.Items.OfType<MenuItem>()).Single(item => Equals(item.Header, "Copy SHA-1")));

        var dialog = Assert.Single(window.OwnedWindows);
        Assert.Equal("Error", dialog.Title);
        // Closing the dialog lets the click's handler finish before the test ends.
        dialog.Close();
    }

    /// <summary>
    /// Raises the click event that fits the control type, since MenuItem has its own ClickEvent. It
    /// then runs queued jobs so the handler's dispatched work finishes before the caller asserts.
    /// </summary>
    private static void Click(Interactive control)
    {
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
