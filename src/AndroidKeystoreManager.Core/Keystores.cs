/*
 * Enumerations naming the keystore file formats and the kinds of keystore entries.
 */
namespace AndroidKeystoreManager.Core;

public enum KeystoreType
{
    Jks,
    Pkcs12
}

public enum KeystoreEntryType
{
    PrivateKey,
    TrustedCertificate,
    SecretKey,
    Unknown
}
