/*
 * Asks for a password in a modal window and returns it as a char array, or null if the window
 * closes without OK being clicked.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using System.Threading.Tasks;

namespace AndroidKeystoreManager.App;

public static class PasswordDialog
{
    public static async Task<char[]?> ShowAsync(Window owner, string title, string label)
    {
        var password = new TextBox { PasswordChar = '*', Watermark = label };
        var show = new CheckBox { Content = "Show password" };
        // A PasswordChar of '\0' shows the text as typed, and unchecking the box restores the
        // asterisk mask.
        show.IsCheckedChanged += (_, _) => password.PasswordChar = show.IsChecked == true ? '\0' : '*';
        char[]? result = null;
        var ok = new Button { Content = "OK", MinWidth = 90 };
        var cancel = new Button { Content = "Cancel", MinWidth = 90 };
        var window = new Window { Title = title, Width = 420, Height = 190 };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = label });
        panel.Children.Add(password);
        panel.Children.Add(show);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { ok, cancel } });
        window.Content = panel;
        // Clicking OK with an empty box gives an empty array, not null. So a null result means
        // only that OK was never clicked.
        ok.Click += (_, _) => { result = (password.Text ?? string.Empty).ToCharArray(); window.Close(); };
        cancel.Click += (_, _) => window.Close();
        await window.ShowDialog(owner);
        return result;
    }
}
