/*
 * Groups the keystore path, alias, password characters and certificate file path for a certificate
 * import.
 */
namespace AndroidKeystoreManager.Core;

public sealed record ImportCertificateRequest(string Path, string Alias, char[] KeystorePassword, string CertificatePath);
