using System;
using Avalonia;
using Avalonia.Logging;

namespace AndroidKeystoreManager.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        CrashLogger.InstallGlobalHandlers();
        CrashLogger.LogStartup();

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            CrashLogger.LogFatal("Application terminated unexpectedly.", ex);
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<ApplicationHost>()
            .UsePlatformDetect();

#if DEBUG
        builder = builder.LogToTrace(LogEventLevel.Verbose);
#else
        builder = builder.LogToTrace(LogEventLevel.Warning);
#endif

        return builder;
    }
}
