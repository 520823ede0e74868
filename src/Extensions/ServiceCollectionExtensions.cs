/*
 * Registers the installer's view models and services in the dependency container. View models are
 * transient, so each resolve creates a new one. The log sink, platform installer, extractor,
 * context, parsed arguments and services are singletons, created once on first resolve. The
 * platform installer and the argument collection come from factory methods that choose an
 * implementation by operating system and parse the process command line.
 */
using Avalonia.Logging;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using Keysight.SmartInstaller.Services;
using Keysight.SmartInstaller.ViewModels;
using Keysight.SmartInstaller.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace Keysight.SmartInstaller.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCommonServices(this IServiceCollection collection)
    {
        collection.AddTransient<MainWindowViewModel>();
        collection.AddTransient<DestinationViewModel>();
        collection.AddTransient<FailedViewModel>();
        collection.AddTransient<InstallViewModel>();
        collection.AddTransient<LicenseViewModel>();
        collection.AddTransient<OptionsViewModel>();
        collection.AddTransient<PreOptionsViewModel>();
        collection.AddTransient<WelcomeViewModel>();

        // The file name carries the local time of the first resolve, down to the second, so each
        // run writes its own log file.
        collection.AddSingleton<ILogSink>((_) => new FileLogSink($"log-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt"));
        collection.AddSingleton(GetPlatformInstaller);
        collection.AddSingleton<ResourceExtractor>();
        collection.AddSingleton<InstallationContext>();
        collection.AddSingleton(GetArguments);
        collection.AddSingleton<QuietInstaller>();
        collection.AddSingleton<InstallService>();

        return collection;
    }

    private static IPlatformInstaller GetPlatformInstaller(IServiceProvider provider)
    {
        if (OperatingSystem.IsWindows())
            return new WindowsInstaller();
        if (OperatingSystem.IsLinux())
            return new LinuxInstaller();
        if (OperatingSystem.IsMacOS()) return new MacOSInstaller();

        // On any OS other than Windows, Linux or macOS, the first resolve of the platform
        // installer throws.
        throw new PlatformNotSupportedException("Platform not supported.");
    }

    private static ArgumentCollection GetArguments(IServiceProvider provider)
    {
        ArgumentsParser parser = new();
        parser.AllOptions.Add("installer-path", 'i', true, "");
        parser.AllOptions.Add("uninstall", 'u', false, "Do uninstall.");
        parser.AllOptions.Add("dest", 'd', true, "Destination to install.");
        parser.AllOptions.Add("quiet", 'q', false, "Do not show any window.");
        parser.AllOptions.Add("verbose", 'v', false, "Verbose output on errors.");
        parser.AllOptions.Add("option", 'o', true, "Any option to enable.");
        parser.AllOptions.Add("bitness", 'b', true, "Bitness to install, can be either 'x64' or 'x86'.");
        parser.AllOptions.Add("clean", 'c', false, "Remove an existing installation completely before installing.");
        
        // The first command-line element is the program path, so it is skipped before parsing.
        var arguments = parser.Parse(Environment.GetCommandLineArgs().Skip(1).ToArray());
        
        // Leftover positional words and options the parser reports as missing both throw, which
        // fails the first resolve of the arguments.
        if (arguments.UnnamedArguments.Length != 0)
            throw new Exception($"Unknown arguments: {string.Join(", ", arguments.UnnamedArguments)}");
    
        if (arguments.MissingArguments.Count > 0)
            throw new Exception($"Missing arguments: {string.Join(", ", arguments.MissingArguments)}");
        
        return arguments;
    }
}
