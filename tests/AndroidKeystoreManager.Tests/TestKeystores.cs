using AndroidKeystoreManager.App;
using AndroidKeystoreManager.Core;
using AndroidKeystoreManager.Infrastructure;

namespace AndroidKeystoreManager.Tests;

/// <summary>
/// Keystores in fresh temporary folders, made through the view model as the program joins it, or
/// through keytool directly for entries that the program cannot make.
/// </summary>
internal static class TestKeystores
{
    public const string Password = "secret123";

    public static string NewFolder()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "akm-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static KeystoreCreateRequest Request(string path, KeystoreType type = KeystoreType.Jks, string algorithm = "RSA", int keySize = 2048, int validityDays = 9125, string organization = "Example")
        => new(path, type, Password.ToCharArray(), "release", [], new DistinguishedNameParts("Jane Doe", "Android", organization, "", "", "US"), algorithm, keySize, validityDays);

    /// <summary>
    /// Creates the keystore and opens it writable with its first alias selected, as File > Create
    /// Keystore does.
    /// </summary>
    public static async Task<MainWindowViewModel> CreateOpenAsync(KeystoreCreateRequest request)
    {
        var viewModel = ApplicationHost.CreateViewModel();
        await viewModel.CreateAsync(request, CancellationToken.None);
        await viewModel.OpenAsync(request.Path, Password.ToCharArray(), false, CancellationToken.None);
        viewModel.SelectFirstAvailableEntry();
        return viewModel;
    }

    public static async Task KeytoolAsync(params string[] arguments)
    {
        var result = await new KeytoolService().ExecuteAsync(arguments, [], CancellationToken.None);
        Assert.True(result.Succeeded, result.StandardOutput + result.StandardError);
    }

    /// <summary>
    /// Adds the alias's own certificate back as the trusted certificate entry "partner".
    /// </summary>
    public static async Task<string> AddTrustedCertificateAsync(string keystorePath, string alias)
    {
        var certificatePath = Path.ChangeExtension(keystorePath, ".cer");
        await KeytoolAsync("-exportcert", "-alias", alias, "-keystore", keystorePath, "-storepass", Password, "-file", certificatePath);
        await KeytoolAsync("-importcert", "-noprompt", "-alias", "partner", "-file", certificatePath, "-keystore", keystorePath, "-storepass", Password);
        return certificatePath;
    }
}
