/*
 * Builds the services, extracts the payload and loads the installation context before any UI
 * starts, then runs either quietly or with a desktop window. Any failure during setup is written
 * to standard error, the extracted files are cleaned up, and the process exits with code 1.
 */
using Avalonia;
using Avalonia.Logging;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.Extensions;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using Microsoft.Extensions.DependencyInjection;

namespace Keysight.SmartInstaller;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var services = new ServiceCollection().AddCommonServices().BuildServiceProvider();
        var resourceExtractor = services.GetRequiredService<ResourceExtractor>();
        InstallationContext context;
        try
        {
            // The log file is opened before the payload becomes the current directory, so it stays in the start folder.
            services.GetRequiredService<ILogSink>();
            context = services.GetRequiredService<InstallationContext>();
            // Load runs after extraction and receives the platform installer resolved from the
            // same provider.
            resourceExtractor.Extract();
            context.Load(services.GetRequiredService<IPlatformInstaller>());
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            resourceExtractor.Cleanup();
            return 1;
        }

        var builder = BuildAvaloniaApp(services);
        // Quiet mode returns 0 once RunInQuietMode returns; otherwise the exit code comes from the
        // desktop lifetime.
        if (context.InstallConfiguration.Quiet)
        {
            builder.RunInQuietMode(services);
            return 0;
        }

        return builder.StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp(IServiceProvider services)
        => AppBuilder.Configure(() => new App { Services = services })
            .UsePlatformDetect()
            .UseReactiveUI();
}
