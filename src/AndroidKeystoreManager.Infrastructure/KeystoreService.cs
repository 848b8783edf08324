/*
 * Turns keystore jobs into keytool command lines and parses keytool's text output back into
 * KeystoreInfo and KeystoreEntry. Every job goes through RunAsync, which hands the arguments and
 * the password strings to the keytool service. RunAsync turns a failed run into a
 * UserSafeException through Failure. Opening runs keytool -list -rfc, splits the listing at each
 * alias line and reads each block's fields and PEM certificates. Creating a keystore and adding an
 * alias share GenerateKeyAsync.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AndroidKeystoreManager.Core;

namespace AndroidKeystoreManager.Infrastructure;

/// <summary>
/// Reads and edits keystores through keytool. Passwords reach keytool as arguments and are masked
/// in every command that is shown or logged.
/// </summary>
public sealed class KeystoreService : IKeystoreService
{
    /// <summary>
    /// A lazy match with Singleline makes each BEGIN/END pair a separate match, even across line
    /// breaks; group 1 holds the Base64 body.
    /// </summary>
    private static readonly Regex PemCertificate = new("-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline);
    /// <summary>
    /// Matches a leading Java class name with at least one dot, followed by a colon. For example,
    /// it removes "java.io.IOException: " from "java.io.IOException: Keystore was tampered with, or
    /// password was incorrect".
    /// </summary>
    private static readonly Regex ExceptionName = new(@"^([\w$]+\.)+[\w$]+:\s*");

    private readonly IKeytoolService _keytool;
    private readonly ICertificateService _certificates;

    public KeystoreService(IKeytoolService keytool, ICertificateService certificates)
    {
        _keytool = keytool;
        _certificates = certificates;
    }

    public async Task<KeystoreInfo> OpenAsync(string path, char[] password, bool readOnly, CancellationToken cancellationToken)
    {
        // Checked here so that a missing file gets a clear message instead of keytool's.
        if (!File.Exists(path))
        {
            throw new UserSafeException($"The keystore file does not exist: {path}");
        }

        var storePassword = SensitiveData.AsString(password);
        // The password string is also passed as a sensitive value, so it is masked in the shown
        // command.
        var output = await RunAsync("Unable to open the keystore", ["-list", "-rfc", "-keystore", path, "-storepass", storePassword], [storePassword], cancellationToken);
        // "Keystore type: PKCS12" parses to Pkcs12, ignoring case; a missing or unrecognized type
        // falls back to Jks.
        var type = Enum.TryParse<KeystoreType>(Field(output, "Keystore type"), ignoreCase: true, out var parsed) ? parsed : KeystoreType.Jks;
        // Splitting at each line that starts with "Alias name: " leaves the listing header first,
        // which Skip(1) drops; each remaining block starts with the alias itself.
        var entries = Regex.Split(output, "^Alias name: ", RegexOptions.Multiline).Skip(1).Select(ReadEntry).ToList();
        return new KeystoreInfo(path, type, readOnly, entries);
    }

    /// <summary>
    /// Only creation passes -storetype; the first alias gets the key, subject and validity fields
    /// from the same request.
    /// </summary>
    public Task CreateAsync(KeystoreCreateRequest request, CancellationToken cancellationToken)
        => GenerateKeyAsync(
            request.Path,
            request.KeystorePassword,
            ["-storetype", StoreType(request.Type)],
            new AliasCreateRequest(request.Alias, request.KeyPassword, request.Subject, request.Algorithm, request.KeySize, request.ValidityDays),
            "Unable to create the keystore",
            cancellationToken);

    public Task AddAliasAsync(string keystorePath, char[] keystorePassword, AliasCreateRequest request, CancellationToken cancellationToken)
        => GenerateKeyAsync(keystorePath, keystorePassword, [], request, "Unable to add the alias", cancellationToken);

    public async Task DeleteAliasAsync(string keystorePath, char[] keystorePassword, string alias, CancellationToken cancellationToken)
    {
        var storePassword = SensitiveData.AsString(keystorePassword);
        await RunAsync("Unable to delete the alias", ["-delete", "-alias", alias, "-keystore", keystorePath, "-storepass", storePassword], [storePassword], cancellationToken);
    }

    public async Task ChangeKeystorePasswordAsync(string keystorePath, char[] currentPassword, char[] newPassword, CancellationToken cancellationToken)
    {
        var current = SensitiveData.AsString(currentPassword);
        var next = SensitiveData.AsString(newPassword);
        // Both the old and the new password are masked.
        await RunAsync("Unable to change the keystore password", ["-storepasswd", "-keystore", keystorePath, "-storepass", current, "-new", next], [current, next], cancellationToken);
    }

    public async Task ExportCertificateAsync(string keystorePath, char[] keystorePassword, string alias, string destinationPath, CertificateExportFormat format, CancellationToken cancellationToken)
    {
        var storePassword = SensitiveData.AsString(keystorePassword);
        var output = await RunAsync("Unable to export the certificate", ["-exportcert", "-rfc", "-alias", alias, "-keystore", keystorePath, "-storepass", storePassword], [storePassword], cancellationToken);
        // The first PEM block in the output is the certificate; if there is none, the raw output
        // goes into the exception as detail.
        var rawData = ReadPemCertificates(output).FirstOrDefault() ?? throw new UserSafeException($"The alias {alias} has no certificate to export.", output);
        // PEM is re-encoded from the decoded bytes, while DER writes those bytes unchanged.
        if (format == CertificateExportFormat.Pem)
        {
            await File.WriteAllTextAsync(destinationPath, _certificates.ToPem(rawData), cancellationToken);
        }
        else
        {
            await File.WriteAllBytesAsync(destinationPath, rawData, cancellationToken);
        }
    }

    public async Task ConvertAsync(string sourcePath, char[] sourcePassword, string destinationPath, KeystoreType destinationType, char[] destinationPassword, CancellationToken cancellationToken)
    {
        var source = SensitiveData.AsString(sourcePassword);
        var destination = SensitiveData.AsString(destinationPassword);
        // No source alias is given, so keytool copies every entry; -noprompt stops keytool from
        // asking questions during the import.
        await RunAsync(
            "Unable to convert the keystore",
            ["-importkeystore", "-srckeystore", sourcePath, "-srcstorepass", source, "-destkeystore", destinationPath, "-deststoretype", StoreType(destinationType), "-deststorepass", destination, "-noprompt"],
            [source, destination],
            cancellationToken);
    }

    /// <summary>
    /// Convert.FromBase64String skips the line breaks inside each PEM body.
    /// </summary>
    internal static IReadOnlyList<byte[]> ReadPemCertificates(string text)
        => PemCertificate.Matches(text).Select(match => Convert.FromBase64String(match.Groups[1].Value)).ToList();

    /// <summary>
    /// keytool prints its reason as "keytool error: java.lang.Exception: reason"; the user reads
    /// the reason alone, and the command and output go to the technical details.
    /// </summary>
    internal static UserSafeException Failure(string failure, KeytoolResult result)
    {
        // keytool may write its error to either stream, so both are searched; trimming each line
        // also drops the \r of Windows line endings.
        var output = (result.StandardOutput + Environment.NewLine + result.StandardError).Trim();
        var error = output.Split('\n').Select(line => line.Trim()).LastOrDefault(line => line.StartsWith("keytool error:", StringComparison.Ordinal));
        // For example, "keytool error: java.lang.Exception: Alias <upload> already exists" becomes
        // "Alias <upload> already exists". Without such a line the reason is the exit code, as in
        // "keytool exited with code 1.".
        var reason = error is null ? $"keytool exited with code {result.ExitCode}." : ExceptionName.Replace(error["keytool error:".Length..].Trim(), string.Empty);
        // The caller's prefix leads the message, as in "Unable to add the alias: Alias <upload>
        // already exists"; the masked command and the full output go to the details.
        return new UserSafeException($"{failure}: {reason}", $"{result.SanitizedCommand}{Environment.NewLine}{output}");
    }

    private async Task GenerateKeyAsync(string path, char[] keystorePassword, string[] storeArguments, AliasCreateRequest request, string failure, CancellationToken cancellationToken)
    {
        var storePassword = SensitiveData.AsString(keystorePassword);
        var keyPassword = SensitiveData.AsString(request.KeyPassword);
        // Numbers use the invariant culture, so keytool always gets plain ASCII digits.
        List<string> arguments =
        [
            "-genkeypair", "-keystore", path, .. storeArguments, "-storepass", storePassword, "-alias", request.Alias,
            "-dname", BuildDistinguishedName(request.Subject), "-keyalg", request.Algorithm,
            "-validity", request.ValidityDays.ToString(CultureInfo.InvariantCulture)
        ];
        // An empty key password leaves the key under the store password.
        if (keyPassword.Length > 0)
        {
            arguments.AddRange(["-keypass", keyPassword]);
        }

        // The form's sizes are RSA sizes; an EC key takes keytool's default size.
        if (request.Algorithm.Equals("RSA", StringComparison.OrdinalIgnoreCase))
        {
            // For example, RSA with KeySize 3072 adds -keysize 3072, while EC with the same
            // request adds nothing.
            arguments.AddRange(["-keysize", request.KeySize.ToString(CultureInfo.InvariantCulture)]);
        }

        // The key password is masked alongside the store password.
        await RunAsync(failure, arguments, [storePassword, keyPassword], cancellationToken);
    }

    private async Task<string> RunAsync(string failure, IReadOnlyList<string> arguments, IReadOnlyCollection<string> sensitiveValues, CancellationToken cancellationToken)
    {
        var result = await _keytool.ExecuteAsync(arguments, sensitiveValues, cancellationToken);
        // A successful run yields standard output for parsing; any failure becomes the exception
        // built by Failure.
        return result.Succeeded ? result.StandardOutput : throw Failure(failure, result);
    }

    private KeystoreEntry ReadEntry(string block)
    {
        // The split removed "Alias name: ", so the first line is the alias; Trim drops a trailing
        // \r.
        var alias = block.Split('\n')[0].Trim();
        // Any entry type that keytool prints other than these three maps to Unknown.
        var entryType = Field(block, "Entry type") switch
        {
            "PrivateKeyEntry" => KeystoreEntryType.PrivateKey,
            "trustedCertEntry" => KeystoreEntryType.TrustedCertificate,
            "SecretKeyEntry" => KeystoreEntryType.SecretKey,
            _ => KeystoreEntryType.Unknown
        };
        // The date is parsed with the invariant culture as local time; text that does not parse
        // leaves it null rather than failing the open.
        DateTimeOffset? created = DateTimeOffset.TryParse(Field(block, "Creation date"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date) ? date : null;
        // Every PEM block in the entry belongs to its chain, and the first is the entry's own
        // certificate.
        var chain = ReadPemCertificates(block).Select(_certificates.ReadCertificate).ToList();
        var certificate = chain.FirstOrDefault();
        // Key algorithm and size come from the first certificate and are null for an entry without
        // one.
        return new KeystoreEntry(alias, entryType, created, certificate, chain, certificate?.PublicKeyAlgorithm, certificate?.PublicKeySize);
    }

    /// <summary>
    /// Returns the trimmed text after "name: " on the first line that starts with it, or null; the
    /// Trim also removes a \r that $ leaves in place.
    /// </summary>
    private static string? Field(string text, string name)
        => Regex.Match(text, $"^{name}: (.*)$", RegexOptions.Multiline) is { Success: true } match ? match.Groups[1].Value.Trim() : null;

    /// <summary>
    /// Empty parts are left out, and the characters that a distinguished name escapes get a
    /// backslash, so "Acme, Inc." stays one organization.
    /// </summary>
    private static string BuildDistinguishedName(DistinguishedNameParts parts)
        => string.Join(", ", new[]
            {
                ("CN", parts.CommonName), ("OU", parts.OrganizationalUnit), ("O", parts.Organization),
                ("L", parts.Locality), ("ST", parts.State), ("C", parts.Country)
            }
            .Where(part => !string.IsNullOrWhiteSpace(part.Item2))
            .Select(part => $"{part.Item1}={Regex.Replace(part.Item2.Trim(), @"[,+=""\\<>;]", @"\$0")}"));

    /// <summary>
    /// Every type other than Pkcs12 is written as JKS.
    /// </summary>
    private static string StoreType(KeystoreType type) => type == KeystoreType.Pkcs12 ? "PKCS12" : "JKS";
}
