/*
 * Writes a plain-text crash log under the user's local application data folder. Every public
 * method funnels into Write, which formats one entry and appends it under a lock.
 * InstallGlobalHandlers routes unhandled exceptions and unobserved task exceptions into the same
 * path, and LogStartup records the version, OS and runtime.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace AndroidKeystoreManager.App;

/// <summary>
/// Appends time-stamped entries to the crash log. Writing never throws into the program, and no
/// caller passes a password.
/// </summary>
public static class CrashLogger
{
    private static readonly object Gate = new();

    /// <summary>
    /// SpecialFolderOption.Create makes the base folder if it is missing; the
    /// AndroidKeystoreManager subfolder is created on each write.
    /// </summary>
    public static string CrashLogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "AndroidKeystoreManager",
        "crash.log");

    public static void InstallGlobalHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Write("FATAL", "Unhandled exception.", args.ExceptionObject.ToString());
        TaskScheduler.UnobservedTaskException += (_, args) =>
            Write("ERROR", "Unobserved task exception.", args.Exception.ToString());
    }

    public static void LogStartup()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        Write("INFO", "Application started.", $"Version={version}{Environment.NewLine}OS={RuntimeInformation.OSDescription}{Environment.NewLine}Runtime={RuntimeInformation.FrameworkDescription}");
    }

    public static void Log(string message) => Write("INFO", message, null);

    public static void Log(string message, string details) => Write("INFO", message, details);

    public static void LogHandled(string message, Exception exception) => Write("ERROR", message, exception.ToString());

    public static void LogFatal(string message, Exception exception) => Write("FATAL", message, exception.ToString());

    private static void Write(string level, string message, string? details)
    {
        try
        {
            // Each entry starts with the local time to the millisecond and its UTC offset, then
            // the level in brackets and the message. Details follow on their own lines, such as an
            // exception's full ToString with its stack trace.
            var entry = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}{Environment.NewLine}";
            if (!string.IsNullOrEmpty(details))
                entry += details + Environment.NewLine;
            // Handlers can fire on any thread, so the lock keeps entries from interleaving. The
            // folder is recreated before each append in case it was removed.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
                File.AppendAllText(CrashLogPath, entry);
            }
        }
        catch
        {
            // The log is best effort: a failure to write it must not take the program down.
        }
    }
}
