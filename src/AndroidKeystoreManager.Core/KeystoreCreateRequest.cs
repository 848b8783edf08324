namespace AndroidKeystoreManager.Core;

/// <summary>
/// Represents a request to create a new keystore, including file location, type, password, and alias information.
/// </summary>
/// <param name="Path">The file system path where the keystore will be created.</param>
/// <param name="Type">The type of keystore to create.</param>
/// <param name="KeystorePassword">The password used to protect access to the keystore file.</param>
/// <param name="Alias">The alias used to identify the key within the keystore.</param>
/// <param name="KeyPassword">The password used to protect the private key for the alias.</param>
/// <param name="Subject">The distinguished name parts that define the subject of the certificate associated with the alias.</param>
/// <param name="Algorithm">The cryptographic algorithm to use for key generation.</param>
/// <param name="KeySize">The size, in bits, of the key to generate.</param>
/// <param name="ValidityDays">The number of days for which the certificate will be valid.</param>
public sealed record KeystoreCreateRequest(
	string Path,
	KeystoreType Type,
	char[] KeystorePassword,
	string Alias,
	char[] KeyPassword,
	DistinguishedNameParts Subject,
	string Algorithm,
	int KeySize,
	int ValidityDays);

/// <summary>
/// Represents a request to create a new alias within a keystore, including key pair generation parameters and subject
/// information.
/// </summary>
/// <param name="Alias">The identifier for the new alias to be created.</param>
/// <param name="KeyPassword">The password used to protect the private key associated with the alias.</param>
/// <param name="Subject">The distinguished name parts that define the subject of the certificate associated with the alias.</param>
/// <param name="Algorithm">The cryptographic algorithm to use for key generation.</param>
/// <param name="KeySize">The size, in bits, of the generated key pair.</param>
/// <param name="ValidityDays">The number of days for which the certificate will be valid.</param>
public sealed record AliasCreateRequest(
	string Alias,
	char[] KeyPassword,
	DistinguishedNameParts Subject,
	string Algorithm,
	int KeySize,
	int ValidityDays);
