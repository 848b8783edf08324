/*
 * Shows a message in a modal window with a scrollable body and an OK button, and completes only
 * after the window closes.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace AndroidKeystoreManager.App;

public static class MessageDialog
{
    public static async System.Threading.Tasks.Task ShowAsync(
        Window owner,
        string title,
        string message)
    {
        var body = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 12, 0, 0), MinWidth = 90 };
        var panel = new DockPanel { Margin = new Avalonia.Thickness(16) };
        // The button is docked to the bottom and added first, so the scroll viewer added last
        // fills the remaining space and long text scrolls above the button.
        DockPanel.SetDock(ok, Dock.Bottom);
        panel.Children.Add(ok);
        panel.Children.Add(new ScrollViewer { Content = body });

        var window = new Window { Title = title, Width = 560, Height = 380, Content = panel };
        ok.Click += (_, _) => window.Close();
        await window.ShowDialog(owner);
    }
}
