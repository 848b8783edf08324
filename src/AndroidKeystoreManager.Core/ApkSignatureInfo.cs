namespace AndroidKeystoreManager.Core;

/// <summary>
/// Represents signature and verification information for an Android application package (APK).
/// </summary>
/// <param name="PackagePath">The file system path to the APK package whose signature information is described.</param>
/// <param name="Certificate">The certificate used to sign the APK.</param>
/// <param name="SigningScheme">A description of the signing scheme used for the APK.</param>
/// <param name="VerificationPassed">A value indicating whether the signature verification succeeded. Set to <see langword="true"/> if verification passed;
/// otherwise, <see langword="false"/>. Null if no verification result is available.</param>
/// <param name="TechnicalDetails">Technical details, diagnostic information, or verification messages related to the APK signature.</param>
public sealed record ApkSignatureInfo(
    string PackagePath,
    CertificateInfo Certificate,
    string SigningScheme,
    bool? VerificationPassed,
    string? TechnicalDetails);
