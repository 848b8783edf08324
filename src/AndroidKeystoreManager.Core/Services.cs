/*
 * Declares the core service contracts: keystore operations, Android signing checks, certificate
 * parsing, credential storage, settings persistence, keytool execution, backups and platform
 * helpers. It also declares an exception that carries a user-facing message separately from
 * technical details. Passwords are passed as char arrays, which SensitiveData.Clear can zero after
 * use. Every asynchronous member takes a CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AndroidKeystoreManager.Core;

/// <summary>
/// The base Message holds the text passed as message, and TechnicalDetails holds optional
/// diagnostic text kept apart from it.
/// </summary>
public sealed class UserSafeException : System.Exception
{
    /// <summary>
    /// technicalDetails and innerException default to null, so callers may supply only a message.
    /// </summary>
    public UserSafeException(string message, string technicalDetails = null, System.Exception innerException = null)
        : base(message, innerException)
    {
        TechnicalDetails = technicalDetails;
    }

    public string TechnicalDetails { get; }
}

public interface IKeystoreService
{
    Task<KeystoreInfo> OpenAsync(string path, char[] password, bool readOnly, CancellationToken cancellationToken);
    Task CreateAsync(KeystoreCreateRequest request, CancellationToken cancellationToken);
    Task AddAliasAsync(string keystorePath, char[] keystorePassword, AliasCreateRequest request, CancellationToken cancellationToken);
    Task DeleteAliasAsync(string keystorePath, char[] keystorePassword, string alias, CancellationToken cancellationToken);
    Task ChangeKeystorePasswordAsync(string keystorePath, char[] currentPassword, char[] newPassword, CancellationToken cancellationToken);
    Task ExportCertificateAsync(string keystorePath, char[] keystorePassword, string alias, string destinationPath, CertificateExportFormat format, CancellationToken cancellationToken);
    /// <summary>
    /// Source and destination each take their own password, and destinationType selects the output
    /// format.
    /// </summary>
    Task ConvertAsync(string sourcePath, char[] sourcePassword, string destinationPath, KeystoreType destinationType, char[] destinationPassword, CancellationToken cancellationToken);
}

public interface IAndroidSigningService
{
    AndroidSigningInfo CreateSigningInfo(KeystoreInfo keystore, string alias);
    KeystoreValidationResult ValidateForAndroid(KeystoreInfo keystore, string alias);
    Task<ApkSignatureInfo> InspectPackageAsync(string packagePath, CancellationToken cancellationToken);
    bool CompareCertificates(CertificateInfo apkCertificate, CertificateInfo keystoreCertificate);
}

public interface ICertificateService
{
    CertificateInfo ReadCertificate(byte[] rawData);
    string ToPem(byte[] rawData);
    DistinguishedNameParts ParseDistinguishedName(string distinguishedName);
}

public interface ICredentialService
{
    /// <summary>
    /// Callers can check this before calling SavePasswordAsync to learn whether passwords can be
    /// stored.
    /// </summary>
    bool IsPersistenceAvailable { get; }
    Task SavePasswordAsync(string key, char[] password, CancellationToken cancellationToken);
    /// <summary>
    /// The password comes back as a char array, so the caller can clear it with SensitiveData.Clear
    /// when finished.
    /// </summary>
    Task<char[]> ReadPasswordAsync(string key, CancellationToken cancellationToken);
    Task DeletePasswordAsync(string key, CancellationToken cancellationToken);
}

public interface ISettingsStore
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken);
}

public interface IKeytoolService
{
    Task<JavaInstallation> DetectJavaAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Takes the argument list together with a separate collection of values marked as sensitive.
    /// </summary>
    Task<KeytoolResult> ExecuteAsync(
        IReadOnlyList<string> arguments,
        IReadOnlyCollection<string> sensitiveValues,
        CancellationToken cancellationToken);
}

public interface IBackupService
{
    Task<BackupInfo> CreateBackupAsync(string path, CancellationToken cancellationToken);
    Task<IReadOnlyList<BackupInfo>> GetBackupsAsync(string path, CancellationToken cancellationToken);
    /// <summary>
    /// keepCount is the number of backups the caller asks to keep for the given path.
    /// </summary>
    Task RotateBackupsAsync(string path, int keepCount, CancellationToken cancellationToken);
}

public interface IPlatformService
{
    Task RevealFileAsync(string path, CancellationToken cancellationToken);
    IReadOnlyList<string> GetPathCandidates(string executableName);
    string GetConfigurationDirectory();
}
