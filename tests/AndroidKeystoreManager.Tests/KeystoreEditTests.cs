/*
 * End-to-end tests of MainWindowViewModel that edit real keystore files through keytool with the
 * TestKeystores helpers. Each test works in a new folder from NewFolder and starts from
 * CreateOpenAsync. Most tests check results by reopening the file, because edits leave
 * CurrentKeystore as it was.
 */
using System.Security.Cryptography.X509Certificates;
using AndroidKeystoreManager.App;
using AndroidKeystoreManager.Core;

namespace AndroidKeystoreManager.Tests;

public sealed class KeystoreEditTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Theory]
    [InlineData("release.jks", KeystoreType.Jks, "RSA", 3072)]
    [InlineData("release.p12", KeystoreType.Pkcs12, "EC", 256)]
    public async Task Create_WritesANewKeystoreOfTheRequestedType(string fileName, KeystoreType type, string algorithm, int keySize)
    {
        var path = Path.Combine(TestKeystores.NewFolder(), fileName);

        // keySize is 3072 in both rows. The RSA row expects 3072 back, while EC ignores the form's
        // size, so that row expects 256 from keytool.
        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(path, type, algorithm, keySize: 3072));

        Assert.Equal((type, false), (viewModel.CurrentKeystore!.Type, viewModel.CurrentKeystore.IsReadOnly));
        var entry = Assert.Single(viewModel.CurrentKeystore.Entries);
        Assert.Equal(("release", KeystoreEntryType.PrivateKey), (entry.Alias, entry.EntryType));
        Assert.StartsWith(algorithm, entry.KeyAlgorithm);
        Assert.Equal(keySize, entry.KeySize);
    }

    [Fact]
    public async Task AddAlias_AddsASecondKey()
    {
        var path = Path.Combine(TestKeystores.NewFolder(), "release.jks");
        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(path));

        // The empty key password leaves the new key under the store password, and the subject has
        // only a common name.
        await viewModel.AddAliasAsync(TestKeystores.Password.ToCharArray(), new AliasCreateRequest("upload", [], new DistinguishedNameParts("Upload", "", "", "", "", ""), "RSA", 2048, 400), None);
        // Reopening reloads the entries, since AddAliasAsync leaves CurrentKeystore unchanged.
        await viewModel.OpenAsync(path, TestKeystores.Password.ToCharArray(), false, None);

        // Order() makes the check independent of the order in which keytool lists the aliases.
        Assert.Equal(["release", "upload"], viewModel.CurrentKeystore!.Entries.Select(entry => entry.Alias).Order());
    }

    [Fact]
    public async Task DeleteSelected_RemovesTheAlias()
    {
        var path = Path.Combine(TestKeystores.NewFolder(), "release.jks");
        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(path));
        await TestKeystores.AddTrustedCertificateAsync(path, "release");
        // Reopening picks up the trusted certificate added outside the view model, before release
        // is selected.
        await viewModel.OpenAsync(path, TestKeystores.Password.ToCharArray(), false, None);
        viewModel.Select(viewModel.CurrentKeystore!.Entries.Single(entry => entry.Alias == "release"));

        await viewModel.DeleteSelectedAsync(TestKeystores.Password.ToCharArray(), None);
        await viewModel.OpenAsync(path, TestKeystores.Password.ToCharArray(), false, None);

        // After release is deleted, exactly one alias, named partner, must remain.
        Assert.Equal("partner", Assert.Single(viewModel.CurrentKeystore!.Entries).Alias);
    }

    [Fact]
    public async Task ChangePassword_OpensWithTheNewPasswordAndNotTheOld()
    {
        var path = Path.Combine(TestKeystores.NewFolder(), "release.p12");
        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(path, KeystoreType.Pkcs12));

        await viewModel.ChangePasswordAsync(TestKeystores.Password.ToCharArray(), "changed456".ToCharArray(), None);

        await viewModel.OpenAsync(path, "changed456".ToCharArray(), false, None);
        // The old password must now fail with a UserSafeException.
        await Assert.ThrowsAsync<UserSafeException>(() => viewModel.OpenAsync(path, TestKeystores.Password.ToCharArray(), false, None));
    }

    [Fact]
    public async Task ExportSelected_WritesDerOrPem()
    {
        var folder = TestKeystores.NewFolder();
        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(Path.Combine(folder, "release.jks")));
        var certificate = viewModel.SelectedEntry!.Certificate!;

        await viewModel.ExportSelectedAsync(TestKeystores.Password.ToCharArray(), Path.Combine(folder, "release.cer"), CertificateExportFormat.Der, None);
        await viewModel.ExportSelectedAsync(TestKeystores.Password.ToCharArray(), Path.Combine(folder, "release.pem"), CertificateExportFormat.Pem, None);

        // The DER output must equal the certificate bytes loaded at open.
        Assert.Equal(certificate.RawData, File.ReadAllBytes(Path.Combine(folder, "release.cer")));
        Assert.StartsWith("-----BEGIN CERTIFICATE-----", File.ReadAllText(Path.Combine(folder, "release.pem")));
        // The PEM file must decode back to the same bytes.
        Assert.Equal(certificate.RawData, X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(folder, "release.pem"))).RawData);
    }

    [Fact]
    public async Task Convert_CopiesToTheOtherTypeUnderTheNewPassword()
    {
        var folder = TestKeystores.NewFolder();
        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(Path.Combine(folder, "release.jks")));
        var destination = Path.Combine(folder, "release.p12");

        await viewModel.ConvertAsync(TestKeystores.Password.ToCharArray(), destination, KeystoreType.Pkcs12, "converted1".ToCharArray(), None);
        // The converted file opens, read only, with the destination password.
        await viewModel.OpenAsync(destination, "converted1".ToCharArray(), true, None);

        Assert.Equal(KeystoreType.Pkcs12, viewModel.CurrentKeystore!.Type);
        Assert.Equal("release", Assert.Single(viewModel.CurrentKeystore.Entries).Alias);
    }

    [Fact]
    public async Task Edits_NeedAWritableKeystoreAndBackItUpFirst()
    {
        var folder = TestKeystores.NewFolder();
        var path = Path.Combine(folder, "release.jks");
        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(path));
        // A fresh view model with no keystore open must refuse to delete.
        await Assert.ThrowsAsync<UserSafeException>(() => ApplicationHost.CreateViewModel().DeleteSelectedAsync(TestKeystores.Password.ToCharArray(), None));
        await viewModel.OpenAsync(path, TestKeystores.Password.ToCharArray(), true, None);
        viewModel.SelectFirstAvailableEntry();

        // The read-only refusal must come before any backup is written.
        var readOnly = await Assert.ThrowsAsync<UserSafeException>(() => viewModel.DeleteSelectedAsync(TestKeystores.Password.ToCharArray(), None));
        Assert.Contains("read only", readOnly.Message);
        Assert.Empty(Directory.GetFiles(folder, "*.backup-*"));

        await viewModel.OpenAsync(path, TestKeystores.Password.ToCharArray(), false, None);
        await viewModel.ChangePasswordAsync(TestKeystores.Password.ToCharArray(), "changed456".ToCharArray(), None);
        // Exactly one backup named after the keystore appears, and its path must be in the
        // activity log.
        var backup = Assert.Single(Directory.GetFiles(folder, "release.jks.backup-*"));
        Assert.Contains($"Backup created: {backup}", viewModel.ActivityLog);
        // The backup still opens with the old password, which shows that it was taken before the
        // change.
        await viewModel.OpenAsync(backup, TestKeystores.Password.ToCharArray(), true, None);
    }

    [Fact]
    public async Task Create_KeepsACommaInTheOrganizationAsOneValue()
    {
        var path = Path.Combine(TestKeystores.NewFolder(), "release.jks");

        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(path, organization: "Acme, Inc."));

        var parts = viewModel.SelectedEntry!.Certificate!.SubjectParts;
        // Escaping keeps "Acme, Inc." as a single organization value, and the other parts stay in
        // their own fields.
        Assert.Equal(("Jane Doe", "Android", "Acme, Inc.", "US"), (parts.CommonName, parts.OrganizationalUnit, parts.Organization, parts.Country));
    }
}
