/*
 * Holds one certificate's parsed fields and derives its validity state from the NotBefore–NotAfter
 * window.
 */
namespace AndroidKeystoreManager.Core;

/// <summary>Parsed X.509 fields, fingerprints, and classification for a certificate entry.</summary>
public sealed record CertificateInfo(
    string Subject,
    string Issuer,
    string SerialNumber,
    int Version,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    string SignatureAlgorithm,
    string PublicKeyAlgorithm,
    int? PublicKeySize,
    CertificateFingerprint Fingerprints,
    DistinguishedNameParts SubjectParts,
    byte[] RawData)
{
    /// <summary>
    /// Computed on each read from NotBefore and NotAfter via CertificateValidity.From and never
    /// stored.
    /// </summary>
    public CertificateStatus Status => CertificateValidity.From(NotBefore, NotAfter).Status;
    /// <summary>
    /// Recomputes the same validity separately from Status.
    /// </summary>
    public int DaysRemaining => CertificateValidity.From(NotBefore, NotAfter).DaysRemaining;
}
