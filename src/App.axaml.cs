/*
 * Builds the desktop main window from the service provider that Program passes in, and resolves
 * the window's view model from that provider.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Keysight.SmartInstaller.ViewModels;
using Keysight.SmartInstaller.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Keysight.SmartInstaller;

public partial class App : Application
{
    public IServiceProvider? Services { get; init; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // With no classic desktop lifetime or no provider, no main window is set and only the base
        // step runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && Services is not null)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = Services.GetRequiredService<MainWindowViewModel>()
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
