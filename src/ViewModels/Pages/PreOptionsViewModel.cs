/*
 * Prepares the page that comes before the options. It mirrors the clean-install choice and the
 * destination folder into the install configuration. When an existing installation is found, it
 * shows that installation's version and location. The page keeps navigation open both ways and
 * overrides Display to return false.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using MsBox.Avalonia.Enums;
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class PreOptionsViewModel : PageViewModelBase
{
    private string _existingInstallationVersion = "Placeholder version 9.25.1";
    private string _existingInstallerLocation;
    private bool _cleanInstall;
    private readonly string _destination;
    private bool _isUpgrade = true;
    private bool bitnessDifference;

    public override bool CanNavigatePrevious => true;
    /// <summary>
    /// Navigation forward is always allowed; a set is passed to the base property but does not
    /// change this getter.
    /// </summary>
    public override bool CanNavigateNext { get => true; protected set => base.CanNavigateNext = value; }
    
    public override bool Display => false;

    public string ExistingInstallationVersion
    {
        get => _existingInstallationVersion;
        set => this.RaiseAndSetIfChanged(ref _existingInstallationVersion, value);
    }

    public string ExistingInstallerLocation
    {
        get => "(" + _existingInstallerLocation + ")";
        set => this.RaiseAndSetIfChanged(ref _existingInstallerLocation, value);
    }

    public bool CleanInstall
    {
        get => _cleanInstall;
        set => this.RaiseAndSetIfChanged(ref _cleanInstall, value);
    }

    public bool IsUpgrade
    {
        get => _isUpgrade;
        set => this.RaiseAndSetIfChanged(ref _isUpgrade, value);
    }
    /// <summary>
    /// The init accessor can only be used during construction, and the constructor assigns it up to
    /// three times. Each assignment reaches the configuration through the subscription or the final
    /// write below.
    /// </summary>
    private string Destination { get => _destination; init => this.RaiseAndSetIfChanged(ref _destination, value); }

    public bool BitnessDifference
    {
        get => bitnessDifference;
        set => this.RaiseAndSetIfChanged(ref bitnessDifference, value);
    }

    public PreOptionsViewModel(InstallationContext context)
    {
        Destination = context.InstallConfiguration.Destination;
        BitnessDifference = context.BitnessDifference;
        // The mirroring subscriptions are set up only when the context reports no bitness
        // difference. Otherwise changes to CleanInstall and Destination stay local, apart from the
        // final destination write.
        if (!BitnessDifference)
        {
            // Checking clean install records it at once and then asks for confirmation. Answering
            // No resets both the property and the configuration to false.
            this.WhenAnyValue(x => x.CleanInstall).Subscribe(isChecked =>
            {
                context.InstallConfiguration.Clean = isChecked;
                if (isChecked)
                {
                    ConfirmCleanInstall(context);
                }
            });
            
            this.WhenAnyValue(x => x.Destination).Subscribe(dest =>
            {
                context.InstallConfiguration.Destination = dest;
            });
        }
        
        // Since the subscription above is already active, loading a true value from the
        // configuration here also triggers the confirmation dialog.
        CleanInstall = context.InstallConfiguration.Clean;
        
        if (context.InstallConfiguration.ExistingInstallation != null)
        {
            ExistingInstallationVersion = context.InstallConfiguration.ExistingInstallation.Version;
            ExistingInstallerLocation = context.InstallConfiguration.ExistingInstallation.Location;
            
            // The existing folder becomes the destination only when its bitness matches the
            // selected installation option. Otherwise the configured destination is kept.
            if (context.InstallConfiguration.ExistingInstallation.Bitness == context.InstallConfiguration.InstallationOption)
            {
                Destination = context.InstallConfiguration.ExistingInstallation.Location;
            }
            else
            {
                Destination = context.InstallConfiguration.Destination;
            }
        }
        
        // Written without any condition, so the configuration gets the final destination even when
        // the subscription was never created.
        context.InstallConfiguration.Destination = Destination;
    }

    public async Task ConfirmCleanInstall(InstallationContext context)
    {
        if (await DialogHelper.CreateDialog("Completely Remove Existing Installation?",
                "Are you sure you want to completely remove the existing installation folder, including packages and settings?",
                ButtonEnum.YesNo) == ButtonResult.No)
        {
            CleanInstall = false;
            context.InstallConfiguration.Clean = false;
        }
    }
}
