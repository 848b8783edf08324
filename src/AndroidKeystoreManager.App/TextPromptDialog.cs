/*
 * Asks for a single text value in a modal window and returns it once the window closes.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using System.Threading.Tasks;

namespace AndroidKeystoreManager.App;

public static class TextPromptDialog
{
    public static async Task<string?> ShowAsync(Window owner, string title, string label)
    {
        var input = new TextBox();
        string? result = null;
        var ok = new Button { Content = "OK", MinWidth = 90 };
        var cancel = new Button { Content = "Cancel", MinWidth = 90 };
        var window = new Window { Title = title, Width = 500, Height = 200 };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = label, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        panel.Children.Add(input);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { ok, cancel }
        });
        window.Content = panel;
        // The text is returned exactly as entered, with no trimming. If the window closes through
        // Cancel or the title bar, result stays null, because only this handler assigns it.
        ok.Click += (_, _) => { result = input.Text; window.Close(); };
        cancel.Click += (_, _) => window.Close();
        await window.ShowDialog(owner);
        return result;
    }
}
