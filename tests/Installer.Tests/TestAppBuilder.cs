using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
// The tests share the current directory, HOME, PATH and ProcessHelpers' one running process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keysight.SmartInstaller.Tests;

public class TestAppBuilder
{
    // Dialogs and the clipboard find the installer's window through the desktop lifetime.
    public static ClassicDesktopStyleApplicationLifetime Lifetime { get; } = new();

    public static AppBuilder BuildAvaloniaApp()
    {
        // The headless test framework calls this through the assembly attribute. The private field
        // below is looked up by name, so if it were renamed GetField would return null and
        // SetValue would throw.
        var builder = AppBuilder.Configure<App>()
            .UseReactiveUI()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // The headless session sets the application up itself; this is the lifetime that SetupWithLifetime would give it.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(builder, Lifetime);
        return builder;
    }
}
