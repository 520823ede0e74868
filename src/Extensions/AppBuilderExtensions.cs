/*
 * Resolves the quiet installer and runs it to completion before the builder is returned for
 * further setup.
 */
using Avalonia;
using Keysight.SmartInstaller.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Keysight.SmartInstaller.Extensions;

public static class AppBuilderExtensions
{
    public static AppBuilder RunInQuietMode(this AppBuilder builder, IServiceProvider services)
    {
        services.GetRequiredService<QuietInstaller>().QuietInstall();

        return builder;
    }
}
