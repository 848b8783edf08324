/*
 * Finds keytool and java through JAVA_HOME and PATH and runs them as child processes, capturing
 * the exit code, standard output and standard error. ExecuteAsync builds a display command with
 * password arguments masked and forces English messages. It then runs keytool and raises
 * CommandExecuted with the masked command. DetectJavaAsync runs java -version without raising the
 * event.
 */
using System.Diagnostics;
using AndroidKeystoreManager.Core;

namespace AndroidKeystoreManager.Infrastructure;

public sealed class KeytoolService : IKeytoolService
{
    private const string Mask = "********";

    /// <summary>
    /// Raised after each keytool run with its sanitized command line.
    /// </summary>
    public event Action<string>? CommandExecuted;

    public async Task<JavaInstallation> DetectJavaAsync(CancellationToken cancellationToken)
    {
        // Only a missing keytool makes Java unavailable; a missing java just leaves its path and
        // version empty.
        var keytool = FindExecutable("keytool");
        var java = FindExecutable("java");
        if (keytool is null)
        {
            return new JavaInstallation(string.Empty, string.Empty, string.Empty, false);
        }

        var version = string.Empty;
        if (java is not null)
        {
            // java -version writes to standard error.
            var result = await RunAsync(java, ["-version"], java, cancellationToken);
            // The first non-empty line is kept as the version text.
            version = (result.StandardError + result.StandardOutput)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault() ?? string.Empty;
        }

        return new JavaInstallation(java ?? string.Empty, keytool, version, true);
    }

    public async Task<KeytoolResult> ExecuteAsync(
        IReadOnlyList<string> arguments,
        IReadOnlyCollection<string> sensitiveValues,
        CancellationToken cancellationToken)
    {
        // The lookup runs on every call, so a change to the process's JAVA_HOME or PATH takes
        // effect without a restart.
        var keytool = FindExecutable("keytool");
        if (keytool is null)
        {
            throw new UserSafeException("keytool was not found. Install a JDK or set JAVA_HOME to its folder.");
        }

        // This string is only for display and logging. An argument equal to a sensitive value
        // becomes ********, and one containing a space is quoted. For example, -storepass pw1
        // -dname "CN=Jane Doe" shows as keytool -storepass ******** -dname "CN=Jane Doe". The real
        // arguments go to the process unquoted, as a list.
        var command = string.Join(' ', new[] { keytool }.Concat(arguments.Select(argument =>
            sensitiveValues.Contains(argument) ? Mask : argument.Contains(' ') ? $"\"{argument}\"" : argument)));
        // keytool's messages are read by KeystoreService, so they must be English on every machine.
        var result = await RunAsync(keytool, ["-J-Duser.language=en", "-J-Duser.country=US", .. arguments], command, cancellationToken);
        // Raised after keytool exits whatever its exit code, but not when the run is cancelled or
        // keytool cannot be started.
        CommandExecuted?.Invoke(command);
        return result;
    }

    private static async Task<KeytoolResult> RunAsync(string fileName, IEnumerable<string> arguments, string sanitizedCommand, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo) ?? throw new UserSafeException($"Unable to start {fileName}.");
        // Input is closed at once, so a keytool prompt reads end of input instead of waiting
        // forever.
        process.StandardInput.Close();
        // Both streams are read while the process runs, so a full pipe buffer cannot stall it
        // before it exits.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelling kills keytool and any child processes it started, then rethrows the
            // cancellation.
            process.Kill(entireProcessTree: true);
            throw;
        }

        return new KeytoolResult(process.ExitCode, await output, await error, sanitizedCommand);
    }

    /// <summary>
    /// JAVA_HOME/bin first, then each folder on PATH.
    /// </summary>
    private static string? FindExecutable(string name)
    {
        var fileName = OperatingSystem.IsWindows() ? name + ".exe" : name;
        var folders = new List<string>();
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(javaHome))
        {
            folders.Add(Path.Combine(javaHome, "bin"));
        }

        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        // The first existing file wins, so a JAVA_HOME install takes precedence over PATH; on
        // Windows .exe is appended to the name.
        return folders.Select(folder => Path.Combine(folder, fileName)).FirstOrDefault(File.Exists);
    }
}
