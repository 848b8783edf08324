/*
 * Describes one keystore alias with its entry kind, optional certificate, chain and key details.
 */
namespace AndroidKeystoreManager.Core;

public sealed record KeystoreEntry(
    string Alias,
    KeystoreEntryType EntryType,
    DateTimeOffset? Created,
    CertificateInfo? Certificate,
    IReadOnlyList<CertificateInfo> CertificateChain,
    string? KeyAlgorithm,
    int? KeySize);
