/*
 * Judges whether a keystore alias is fit to sign Android apps and reports its signing details,
 * working only from the certificate data already loaded into KeystoreInfo. It also reads a
 * package's signer certificate through keytool and compares certificates by SHA-256 fingerprint.
 */
using AndroidKeystoreManager.Core;

namespace AndroidKeystoreManager.Infrastructure;

public sealed class AndroidSigningService : IAndroidSigningService
{
    /// <summary>
    /// Google Play asks that signing certificates stay valid past this date.
    /// </summary>
    private static readonly DateTimeOffset PlayValidityDate = new(2033, 10, 22, 0, 0, 0, TimeSpan.Zero);

    private readonly IKeytoolService _keytool;
    private readonly ICertificateService _certificates;

    public AndroidSigningService(IKeytoolService keytool, ICertificateService certificates)
    {
        _keytool = keytool;
        _certificates = certificates;
    }

    public AndroidSigningInfo CreateSigningInfo(KeystoreInfo keystore, string alias)
    {
        // A missing alias (from FindEntry) and an entry without a certificate both end in a
        // UserSafeException.
        var certificate = FindEntry(keystore, alias).Certificate ?? throw new UserSafeException($"The alias {alias} has no certificate.");
        return new AndroidSigningInfo(
            keystore.Path,
            alias,
            certificate.Fingerprints.Sha1,
            certificate.Fingerprints.Sha256,
            certificate.Subject,
            certificate.SerialNumber,
            certificate.NotBefore,
            certificate.NotAfter);
    }

    public KeystoreValidationResult ValidateForAndroid(KeystoreInfo keystore, string alias)
    {
        var entry = FindEntry(keystore, alias);
        // The private key check is made whatever the certificate holds, so it always comes first
        // in the result.
        var checks = new List<ValidationCheck>
        {
            new("Private key", entry.EntryType == KeystoreEntryType.PrivateKey,
                entry.EntryType == KeystoreEntryType.PrivateKey ? "The entry holds a private key." : "Only a private key entry can sign an app.")
        };
        var certificate = entry.Certificate;
        checks.Add(new("Certificate", certificate is not null, certificate is not null ? "The entry has a certificate." : "The entry has no certificate."));
        // Without a certificate the later checks have nothing to read, so only the first two are
        // returned.
        if (certificate is null)
        {
            return new KeystoreValidationResult(checks);
        }

        var status = certificate.Status;
        // Passes only when the status is Valid; ExpiringSoon fails but sets the trailing flag.
        checks.Add(new("Validity", status == CertificateStatus.Valid, $"The certificate is {status} ({certificate.DaysRemaining} days remaining).", status == CertificateStatus.ExpiringSoon));
        // This check always carries IsWarning: true, whether or not it passes.
        checks.Add(new("Google Play validity", certificate.NotAfter > PlayValidityDate,
            $"The certificate is valid until {certificate.NotAfter:yyyy-MM-dd}; Google Play asks for validity past {PlayValidityDate:yyyy-MM-dd}.", IsWarning: true));
        // "RSA" must match exactly, while any name starting with "EC" counts as elliptic-curve. So
        // RSA 1024 fails, RSA 2048 passes, EC passes at any size, and any other algorithm, such as
        // DSA, fails.
        var isRsa = certificate.PublicKeyAlgorithm.Equals("RSA", StringComparison.OrdinalIgnoreCase);
        var isEc = certificate.PublicKeyAlgorithm.StartsWith("EC", StringComparison.OrdinalIgnoreCase);
        checks.Add(new("Key strength", (isRsa && certificate.PublicKeySize >= 2048) || isEc,
            $"{certificate.PublicKeyAlgorithm} {certificate.PublicKeySize} bits; RSA keys need at least 2048 bits."));
        var signature = certificate.SignatureAlgorithm;
        // Substring tests ignore case. SHA256withRSA passes, SHA1withRSA fails with the trailing
        // flag set, and MD5withRSA fails without it.
        var isMd5 = signature.Contains("md5", StringComparison.OrdinalIgnoreCase);
        var isSha1 = signature.Contains("sha1", StringComparison.OrdinalIgnoreCase);
        checks.Add(new("Signature algorithm", !isMd5 && !isSha1,
            isMd5 ? $"{signature} is broken." : isSha1 ? $"{signature} is weak; use SHA-256 or stronger." : $"{signature} is strong enough.", isSha1));
        return new KeystoreValidationResult(checks);
    }

    public async Task<ApkSignatureInfo> InspectPackageAsync(string packagePath, CancellationToken cancellationToken)
    {
        // No passwords are involved, so the sensitive list is empty; -rfc makes keytool print the
        // certificate as PEM.
        var result = await _keytool.ExecuteAsync(["-printcert", "-rfc", "-jarfile", packagePath], [], cancellationToken);
        // Only the first PEM block is used. A non-zero exit and output without any certificate
        // both end in the same failure, which gives the exit code as its reason when no keytool
        // error line exists.
        var rawData = result.Succeeded ? KeystoreService.ReadPemCertificates(result.StandardOutput).FirstOrDefault() : null;
        if (rawData is null)
        {
            throw KeystoreService.Failure("Unable to read the package's signer certificate", result);
        }

        // Only the JAR (v1) signature is read this way, hence the fixed label.
        return new ApkSignatureInfo(packagePath, _certificates.ReadCertificate(rawData), "JAR signature (v1)", null, result.StandardOutput);
    }

    public bool CompareCertificates(CertificateInfo apkCertificate, CertificateInfo keystoreCertificate)
        => string.Equals(apkCertificate.Fingerprints.Sha256, keystoreCertificate.Fingerprints.Sha256, StringComparison.OrdinalIgnoreCase);

    private static KeystoreEntry FindEntry(KeystoreInfo keystore, string alias)
        => keystore.Entries.FirstOrDefault(entry => entry.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase))
            ?? throw new UserSafeException($"The alias {alias} is not in the keystore.");
}
