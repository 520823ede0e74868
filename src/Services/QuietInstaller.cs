/*
 * Points the installer's four log callbacks at Write, then runs InstallService and reports the
 * result. After that it removes the extracted payload and ends the process with 0 on success or 1
 * on any exception, so QuietInstall never returns to its caller.
 */
using Avalonia.Logging;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;

namespace Keysight.SmartInstaller.Services;

/// <summary>
/// Runs the installation with no window, logging to the console and the log sink, and ends the program with its exit code.
/// </summary>
public class QuietInstaller
{
    private readonly InstallationContext _context;
    private readonly IPlatformInstaller _installer;
    private readonly InstallService _installService;
    private readonly ResourceExtractor _resourceExtractor;
    private readonly ILogSink _log;

    public QuietInstaller(InstallationContext context, IPlatformInstaller installer, InstallService installService,
        ResourceExtractor resourceExtractor, ILogSink log)
    {
        _context = context;
        _installer = installer;
        _installService = installService;
        _resourceExtractor = resourceExtractor;
        _log = log;
    }

    public void QuietInstall()
    {
        // Set before Run so that every message from the steps reaches the console and the log;
        // headers are logged at Information level.
        _installer.LogHeader = message => Write(LogEventLevel.Information, message);
        _installer.LogInfo = message => Write(LogEventLevel.Information, message);
        _installer.LogWarning = message => Write(LogEventLevel.Warning, message);
        _installer.LogError = message => Write(LogEventLevel.Error, message);

        var exitCode = 0;
        try
        {
            _installService.Run();
            Write(LogEventLevel.Information, "Installation completed");
        }
        catch (Exception exception)
        {
            // Only the message and one level of inner message are written, and the full exception
            // with its stack trace only with Verbose.
            exitCode = 1;
            Write(LogEventLevel.Error, $"Failed to install: {exception.Message}");
            if (exception.InnerException != null)
                Write(LogEventLevel.Error, $"Inner exception: {exception.InnerException.Message}");
            if (_context.InstallConfiguration.Verbose)
                Write(LogEventLevel.Error, exception.ToString());
        }

        // The catch swallows the exception, so cleanup runs after both success and failure.
        _resourceExtractor.Cleanup();
        Environment.Exit(exitCode);
    }

    private void Write(LogEventLevel level, string message)
    {
        // Trailing line breaks are trimmed so WriteLine adds no blank lines. Errors go to standard
        // error and everything else to standard output, and the log area is "Install", which the
        // log lines "[Error] Install: ..." rely on.
        message = message.TrimEnd('\n', '\r');
        (level == LogEventLevel.Error ? Console.Error : Console.Out).WriteLine(message);
        _log.Log(level, "Install", this, message);
    }
}
