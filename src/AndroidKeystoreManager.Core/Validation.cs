namespace AndroidKeystoreManager.Core;

/// <summary>
/// Represents a single validation check with its name, result, and message. Can represent both fatal errors and warnings.
/// </summary>
/// <remarks>Use this record to convey the outcome of a specific validation step, including an optional warning
/// indicator. This type is typically used as part of a larger validation result set to report both successes and
/// issues in a structured manner.</remarks>
/// <param name="Name">The name that identifies the validation check.</param>
/// <param name="Passed">A value indicating whether the validation check was successful. Set to <see langword="true"/> if the check
/// passed; otherwise, <see langword="false"/>.</param>
/// <param name="Message">A descriptive message providing details about the validation result.</param>
/// <param name="IsWarning">true to indicate that the validation check produced a warning; otherwise, false. The default is <see
/// langword="false"/>, indicating a non-warning result.</param>
public sealed record ValidationCheck(string Name, bool Passed, string Message, bool IsWarning = false);

/// <summary>
/// Represents the result of validating a keystore, including a collection of individual validation checks that were
/// performed.
/// </summary>
/// <remarks>Use this type to assess the overall validity of a keystore and to obtain detailed information about
/// specific validation steps. The HasFatalErrors property provides a quick way to determine if any critical validation
/// failures occurred, while the Checks property allows for inspection of all performed checks, including warnings and
/// non-fatal issues.</remarks>
/// <param name="Checks">The collection of individual validation checks that were evaluated for the keystore.</param>
public sealed record KeystoreValidationResult(IReadOnlyList<ValidationCheck> Checks)
{
    /// <summary>
    /// Gets a value indicating whether there are any fatal errors present in the current validation checks.
    /// </summary>
    /// <remarks>A fatal error is any failed validation check that is not marked as a warning.</remarks>
    public bool HasFatalErrors => Checks.Any(c => !c.Passed && !c.IsWarning);
}
