/*
 * Holds the product name and whether the run is an uninstall for the first page, which never
 * allows going back and always allows going forward.
 */
using System;
using Avalonia;
using Avalonia.Media.Imaging;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class WelcomeViewModel : PageViewModelBase
{
    private bool _isUninstall;
    private string _name;

    public bool IsUninstall
    {
        get => _isUninstall;
        set => this.RaiseAndSetIfChanged(ref _isUninstall, value);
    }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public override bool CanNavigateNext
    {
        get => true;
        // Forward navigation is fixed at true, so any attempt to set it throws
        // NotSupportedException.
        protected set => throw new NotSupportedException();
    }

    public override bool CanNavigatePrevious => false;

    public WelcomeViewModel(InstallationContext context)
    {
        IsUninstall = context.InstallConfiguration.IsUninstall;
        Name = context.Installer.Name;
    }
}
