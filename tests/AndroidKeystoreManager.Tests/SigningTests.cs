/*
 * Checks signing validation and signing info for the entry that CreateOpenAsync selects. A key
 * made with the request defaults (2048-bit RSA, 9125 days) passes every check. A 1024-bit key
 * valid for 10 days fails three named checks, and a trusted certificate entry fails the private
 * key check. Fingerprints are compared with values that .NET computes from the certificate's raw
 * data.
 */
using System.Security.Cryptography.X509Certificates;
using AndroidKeystoreManager.Core;

namespace AndroidKeystoreManager.Tests;

public sealed class SigningTests
{
    [Fact]
    public async Task ValidateSelected_PassesAKeyMadeWithTheFormDefaults()
    {
        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(Path.Combine(TestKeystores.NewFolder(), "release.jks")));

        var validation = viewModel.ValidateSelected();

        Assert.False(validation.HasFatalErrors);
        // Each failing check's name and message are put into the assert text, so a failure shows
        // which check broke.
        Assert.All(validation.Checks, check => Assert.True(check.Passed, check.Name + ": " + check.Message));
    }

    [Fact]
    public async Task GetSigningInfo_GivesTheFingerprintsAndSummary()
    {
        var path = Path.Combine(TestKeystores.NewFolder(), "release.jks");
        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(path));
        var expected = CertificateFingerprint.FromCertificate(X509CertificateLoader.LoadCertificate(viewModel.SelectedEntry!.Certificate!.RawData));

        var info = viewModel.GetSigningInfo();

        Assert.Equal((expected.Sha1, expected.Sha256), (info.Sha1, info.Sha256));
        // The summary puts the label and its value on separate lines, separated by \n.
        Assert.Contains($"Alias:\nrelease\n", info.ToSummary());
        Assert.Contains(path, info.ToSummary());
    }

    [Fact]
    public async Task ValidateSelected_FailsWeakKeysAndCertificatesThatCannotSign()
    {
        var path = Path.Combine(TestKeystores.NewFolder(), "weak.jks");
        var viewModel = await TestKeystores.CreateOpenAsync(TestKeystores.Request(path, keySize: 1024, validityDays: 10));
        // Clearing the selection makes ValidateSelected throw; SelectFirstAvailableEntry then
        // restores an entry.
        viewModel.Select(null);
        Assert.Throws<UserSafeException>(() => viewModel.ValidateSelected());
        viewModel.SelectFirstAvailableEntry();

        var weak = viewModel.ValidateSelected();
        await TestKeystores.AddTrustedCertificateAsync(path, "release");
        // Reopening reads the file again, now holding the partner entry that keytool added.
        await viewModel.OpenAsync(path, TestKeystores.Password.ToCharArray(), true, CancellationToken.None);
        viewModel.Select(viewModel.CurrentKeystore!.Entries.Single(entry => entry.Alias == "partner"));
        var trusted = viewModel.ValidateSelected();

        Assert.True(weak.HasFatalErrors);
        // The weak key fails three checks: both validity checks fail as warnings, and key strength
        // fails as a non-warning error.
        Assert.Equal(
            [("Validity", true), ("Google Play validity", true), ("Key strength", false)],
            weak.Checks.Where(check => !check.Passed).Select(check => (check.Name, check.IsWarning)));
        var privateKey = trusted.Checks.Single(check => check.Name == "Private key");
        // Neither passed nor a warning means the private key check is a hard failure.
        Assert.False(privateKey.Passed || privateKey.IsWarning);
    }
}
