/*
 * Collects the settings for a new keystore or a new alias through modal Avalonia forms and turns
 * them into request records. ShowCreateAsync first asks for a save location. Both public entry
 * points then call ShowFormAsync, which builds the form, waits for the modal window to close, and
 * returns a FormResult only if OK was clicked. Each entry point maps that result onto its own
 * request type and returns null whenever the user backs out at any step.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using AndroidKeystoreManager.Core;
using System;
using System.IO;
using System.Threading.Tasks;

namespace AndroidKeystoreManager.App;

public static class CreateAliasDialog
{
    /// <summary>
    /// Carries the form values from ShowFormAsync to the public methods. StorePassword is null when
    /// the form was shown without the keystore password field.
    /// </summary>
    private sealed record FormResult(
        char[]? StorePassword,
        string Alias,
        char[] KeyPassword,
        DistinguishedNameParts Subject,
        string Algorithm,
        int KeySize,
        int ValidityDays);

    public static async Task<KeystoreCreateRequest?> ShowCreateAsync(Window owner)
    {
        var location = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Create keystore",
            SuggestedFileName = "release.jks"
        });
        // A cancelled picker gives a null location, and a location with no local file path gives a
        // null path. In either case the form is never shown.
        var path = location?.TryGetLocalPath();
        if (path is null)
        {
            return null;
        }

        var form = await ShowFormAsync(owner, "Create Keystore", includeStorePassword: true);
        if (form is null)
        {
            return null;
        }

        // The keystore type follows the chosen extension, compared case-insensitively. For
        // example, "release.P12" yields Pkcs12, while "release.jks" or any other extension yields
        // Jks.
        return new KeystoreCreateRequest(
            path,
            Path.GetExtension(path).Equals(".p12", StringComparison.OrdinalIgnoreCase)
                ? KeystoreType.Pkcs12
                : KeystoreType.Jks,
            form.StorePassword,
            form.Alias,
            form.KeyPassword,
            form.Subject,
            form.Algorithm,
            form.KeySize,
            form.ValidityDays);
    }

    public static async Task<AliasCreateRequest?> ShowAliasAsync(Window owner)
    {
        // Shows the form without the keystore password field, so only the alias and key settings
        // reach the request.
        var form = await ShowFormAsync(owner, "Add Alias", includeStorePassword: false);
        return form is null
            ? null
            : new AliasCreateRequest(
                form.Alias,
                form.KeyPassword,
                form.Subject,
                form.Algorithm,
                form.KeySize,
                form.ValidityDays);
    }

    private static async Task<FormResult?> ShowFormAsync(
        Window owner,
        string title,
        bool includeStorePassword)
    {
        // When the keystore password isn't wanted, this box is hidden and never added to the
        // panel. It is still created so the OK handler can refer to it.
        var storePassword = new TextBox
        {
            PasswordChar = '*',
            IsVisible = includeStorePassword
        };
        var alias = new TextBox { Text = "release" };
        var keyPassword = new TextBox { PasswordChar = '*' };
        var cn = new TextBox { Text = Environment.UserName };
        var ou = new TextBox { Text = "Android" };
        var org = new TextBox { Text = "Development" };
        var locality = new TextBox();
        var state = new TextBox();
        var country = new TextBox { Text = "US", MaxLength = 2 };
        var algorithm = new ComboBox
        {
            ItemsSource = new[] { "RSA", "EC" },
            SelectedIndex = 0
        };
        var keySize = new ComboBox
        {
            ItemsSource = new[] { 2048, 3072, 4096 },
            SelectedIndex = 0
        };
        // The default of 9125 days is 25 × 365. The control limits entries to the range 1 through
        // 10,000.
        var validity = new NumericUpDown { Minimum = 1, Maximum = 10_000, Value = 9125 };
        // Only the OK handler sets this. It stays null when the window is closed by Cancel or by
        // the title bar.
        FormResult? result = null;
        var ok = new Button { Content = "OK", MinWidth = 90 };
        var cancel = new Button { Content = "Cancel", MinWidth = 90 };

        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "IMPORTANT: Back up Android signing keys securely. Losing a production signing key can prevent future application updates.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        if (includeStorePassword)
        {
            AddLabeled(panel, "Keystore password", storePassword);
        }

        AddLabeled(panel, "Alias", alias);
        AddLabeled(panel, "Alias/key password", keyPassword);
        AddLabeled(panel, "Common Name / CN", cn);
        AddLabeled(panel, "Organizational Unit / OU", ou);
        AddLabeled(panel, "Organization / O", org);
        AddLabeled(panel, "City / Locality / L", locality);
        AddLabeled(panel, "State / Province / ST", state);
        AddLabeled(panel, "Country Code / C", country);
        AddLabeled(panel, "Algorithm", algorithm);
        AddLabeled(panel, "RSA Key Size", keySize);
        AddLabeled(panel, "Validity days", validity);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { ok, cancel }
        });

        var window = new Window
        {
            Title = title,
            Width = 520,
            Height = 720,
            Content = new ScrollViewer { Content = panel }
        };

        ok.Click += (_, _) =>
        {
            // The fallbacks apply only to null values, so an empty alias stays empty. Each
            // password is copied into a new char array. The key size is passed as selected,
            // whatever algorithm is chosen. The decimal validity value is cast to int.
            result = new FormResult(
                includeStorePassword ? (storePassword.Text ?? string.Empty).ToCharArray() : null,
                alias.Text ?? "release",
                (keyPassword.Text ?? string.Empty).ToCharArray(),
                new DistinguishedNameParts(
                    cn.Text,
                    ou.Text,
                    org.Text,
                    locality.Text,
                    state.Text,
                    country.Text),
                ((string?)algorithm.SelectedItem) ?? "RSA",
                ((int?)keySize.SelectedItem) ?? 2048,
                (int)(validity.Value ?? 9125));
            window.Close();
        };
        cancel.Click += (_, _) => window.Close();
        // Execution waits here until the modal window closes. After that, result shows whether the
        // OK handler ran.
        await window.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Adds a caption and then its control, so each field appears directly below its label in the
    /// stack.
    /// </summary>
    private static void AddLabeled(Panel panel, string label, Control control)
    {
        panel.Children.Add(new TextBlock { Text = label });
        panel.Children.Add(control);
    }
}
