/*
 * Opens keystores through the view model and checks what it reads back, and that failed opens give
 * a user-facing reason. The first test builds a JKS with keytool holding a key pair plus a trusted
 * copy of its certificate. It opens the store read-only and compares entry details and the
 * fingerprint against the exported certificate file. The second test shows that a wrong password
 * and a missing file each raise UserSafeException with masked technical details, while the
 * previously opened keystore stays current.
 */
using System.Security.Cryptography.X509Certificates;
using AndroidKeystoreManager.App;
using AndroidKeystoreManager.Core;

namespace AndroidKeystoreManager.Tests;

public sealed class OpenKeystoreTests
{
    [Fact]
    public async Task Open_ListsAKeyAndATrustedCertificateWithTheirDetails()
    {
        var path = Path.Combine(TestKeystores.NewFolder(), "two.jks");
        // The 2048-bit RSA key and the subject fields set here are the values asserted below.
        await TestKeystores.KeytoolAsync("-genkeypair", "-keystore", path, "-storetype", "JKS", "-storepass", TestKeystores.Password, "-alias", "release",
            "-dname", "CN=Jane Doe, O=Example, C=US", "-keyalg", "RSA", "-keysize", "2048", "-validity", "400");
        var certificatePath = await TestKeystores.AddTrustedCertificateAsync(path, "release");
        var viewModel = ApplicationHost.CreateViewModel();

        // The true argument asks for a read-only open, matched by IsReadOnly on the next assert.
        await viewModel.OpenAsync(path, TestKeystores.Password.ToCharArray(), true, CancellationToken.None);

        var keystore = viewModel.CurrentKeystore!;
        Assert.Equal((KeystoreType.Jks, true), (keystore.Type, keystore.IsReadOnly));
        // Ordering by alias keeps the assert independent of the order in which entries are listed.
        Assert.Equal(
            [("partner", KeystoreEntryType.TrustedCertificate), ("release", KeystoreEntryType.PrivateKey)],
            keystore.Entries.Select(entry => (entry.Alias, entry.EntryType)).OrderBy(entry => entry.Alias));
        var release = keystore.Entries.Single(entry => entry.Alias == "release");
        Assert.Equal(DateTime.Today, release.Created?.Date);
        Assert.Equal(("RSA", 2048), (release.KeyAlgorithm, release.KeySize));
        Assert.Single(release.CertificateChain);
        var parts = release.Certificate!.SubjectParts;
        Assert.Equal(("Jane Doe", "Example", "US"), (parts.CommonName, parts.Organization, parts.Country));
        // The expected fingerprint comes from the exported .cer file through .NET, not through the
        // code under test.
        var expected = CertificateFingerprint.FromCertificate(X509CertificateLoader.LoadCertificate(File.ReadAllBytes(certificatePath)));
        Assert.Equal(expected.Sha256, release.Certificate.Fingerprints.Sha256);
        // Two entries, the key pair and partner, give the count of 2 aliases.
        Assert.Contains("two.jks (2 aliases)", viewModel.Status);
    }

    [Fact]
    public async Task Open_FailuresGiveTheReasonAndKeepTheOpenKeystore()
    {
        var path = Path.Combine(TestKeystores.NewFolder(), "release.jks");
        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(path));
        var opened = viewModel.CurrentKeystore;

        var wrong = await Assert.ThrowsAsync<UserSafeException>(() => viewModel.OpenAsync(path, "wrongpass1".ToCharArray(), true, CancellationToken.None));
        // The same wrong password on a missing path must report the missing file, not a password
        // error.
        var missing = await Assert.ThrowsAsync<UserSafeException>(() => viewModel.OpenAsync(path + ".gone", "wrongpass1".ToCharArray(), true, CancellationToken.None));

        Assert.Equal("Unable to open the keystore: Keystore was tampered with, or password was incorrect", wrong.Message);
        Assert.Contains("-storepass ********", wrong.TechnicalDetails);
        Assert.DoesNotContain("wrongpass1", wrong.TechnicalDetails);
        Assert.Contains("does not exist", missing.Message);
        // Assert.Same checks reference identity: neither failed open replaced the loaded keystore
        // object.
        Assert.Same(opened, viewModel.CurrentKeystore);
    }
}
