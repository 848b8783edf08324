/*
 * Enumerations for a certificate's validity status and its export encoding.
 */
namespace AndroidKeystoreManager.Core;

public enum CertificateStatus
{
    Valid,
    ExpiringSoon,
    Expired,
    NotYetValid,
    Unknown
}

public enum CertificateExportFormat
{
    Der,
    Pem
}
