/*
 * Captures the exit code, both output streams and the sanitized command text of a keytool run.
 */
namespace AndroidKeystoreManager.Core;

public sealed record KeytoolResult(int ExitCode, string StandardOutput, string StandardError, string SanitizedCommand)
{
    /// <summary>
    /// Only exit code zero succeeds; any other value, negative included, is failure.
    /// </summary>
    public bool Succeeded => ExitCode == 0;
}
