/*
 * Builds the state behind the installer's options page from the shared installation context. It
 * shows version labels, one selectable entry per package architecture, and the manifest options
 * grouped by their group name. Values are loaded each time the page is activated. On deactivation,
 * the chosen options and architecture are written back into the context's install configuration.
 * In uninstall mode, moving to the next page is allowed only while clean install is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;
using Keysight.SmartInstaller.PlatformInstallers;
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class OptionsViewModel : PageViewModelBase
{
    /// <summary>
    /// Starts true so that a normal install can always move on; only uninstall mode ties it to
    /// CleanInstall.
    /// </summary>
    private bool _canNavigateNext = true;
    private List<GroupedOptions> _groupedOptionsList;
    private List<Architecture> _architectures = new();
    private string _configName;
    private string _installationVersion;
    private string _existingVersion;
    private bool _keepExisting;
    private bool _isUninstall;
    private bool _cleanInstall = true;

    public override bool CanNavigateNext
    {
        get => _canNavigateNext;
        protected set => this.RaiseAndSetIfChanged(ref _canNavigateNext, value);
    }

    public override bool CanNavigatePrevious => true;

    /// <summary>
    /// This is computed with no setter, so the activation block raises its change notification by
    /// hand after it fills Architectures.
    /// </summary>
    public bool MultipleArchitectures => Architectures.Count > 1;

    public string ConfigName
    {
        get => _configName;
        set => this.RaiseAndSetIfChanged(ref _configName, value);
    }

    public List<Architecture> Architectures
    {
        get => _architectures;
        set => this.RaiseAndSetIfChanged(ref _architectures, value);
    }

    public bool KeepExisting
    {
        get => _keepExisting;
        set => this.RaiseAndSetIfChanged(ref _keepExisting, value);
    }

    public List<GroupedOptions> GroupedOptionsList
    {
        get => _groupedOptionsList;
        set => this.RaiseAndSetIfChanged(ref _groupedOptionsList, value);
    }

    public string InstallationVersion
    {
        // The getter wraps the stored value, so a version "1.2" is shown as "(1.2)". The setter
        // stores and compares the raw value.
        get => "(" + _installationVersion + ")";
        set => this.RaiseAndSetIfChanged(ref _installationVersion, value);
    }

    public string ExistingVersion
    {
        get => _existingVersion;
        set => this.RaiseAndSetIfChanged(ref _existingVersion, value);
    }

    public bool IsUninstall
    {
        get => _isUninstall;
        set => this.RaiseAndSetIfChanged(ref _isUninstall, value);
    }
    
    public bool CleanInstall
    {
        get => _cleanInstall;
        set => this.RaiseAndSetIfChanged(ref _cleanInstall, value);
    }

    public OptionsViewModel(InstallationContext context, IPlatformInstaller platformInstaller)
    {
        this.WhenActivated (disposables =>
        {
            this.IsUninstall = context.InstallConfiguration.IsUninstall;
            this.CleanInstall = context.InstallConfiguration.Clean;
            
            if (IsUninstall)
            {
                CanNavigateNext = CleanInstall;
            }
            
            ConfigName = context.Installer.Name;
            // Indexes the first package entry, so the manifest must list at least one; the
            // architecture list below relies on the same thing.
            InstallationVersion = context.Installer.OpenTap[0].Version;
            ExistingVersion = platformInstaller.GetExistingInstallation(context)?.Version;

            // Collapses runs of two or more whitespace characters into one space. For example, "a
            // \n b" becomes "a b", while a lone "\n" between words is kept.
            var trimmer = new Regex(@"\s\s+");

            // Filled only on the first activation, so the user's architecture choice survives
            // leaving the page and coming back. The first entry starts checked, so at least one is
            // selected.
            if (Architectures.Count == 0)
            {
                Architectures = context.Installer.OpenTap.Select(tap => new Architecture(tap.Architecture, false)).ToList();
                Architectures[0].IsChecked = true;
            }
            this.RaisePropertyChanged(nameof(MultipleArchitectures));

            // The null-coalescing assignment builds the groups only once, so edits to the options
            // persist across activations. Groups keep the order in which each group name first
            // appears.
            GroupedOptionsList ??= context.Installer.Options
                .GroupBy(o => o.Group)
                .Select(g => new GroupedOptions
                {
                    GroupName = g.Key,
                    Options = g.Select(o =>
                    {
                        var option = new Option
                        {
                            Name = o.Name,
                            Default = o.Default,
                            Enabled = o.Enabled,
                            Visible = o.Visible,
                            Text = o.Text,
                            Description = trimmer.Replace(o.Description, " ").Trim(),
                            Group = o.Group,
                            Tooltip = o.Tooltip
                        };
                        option.Reevaluate();
                        return option;
                    }).ToList()
                }).ToList();
            
            // Runs when the page is deactivated. It flattens all groups back into one list. It
            // also parses the first checked architecture's name into InstallationOption, ignoring
            // case, so the names must match that enum.
            Disposable.Create(() =>
            {
                context.InstallConfiguration.Options =
                    GroupedOptionsList.SelectMany(g => g.Options).ToList();
                context.InstallConfiguration.InstallationOption =
                    Enum.Parse<InstallationOption>(Architectures.First(a => a.IsChecked).Name, true);
            }).DisposeWith(disposables);
        });
        
        // WhenAnyValue also emits the current value when subscribed. So the configuration's Clean
        // flag is set from the initial true as soon as the view model is built, before any
        // activation reads it.
        this.WhenAnyValue(x => x.CleanInstall).Subscribe(clean =>
        {
            context.InstallConfiguration.Clean = clean;
            if (IsUninstall)
                CanNavigateNext = clean;
        });
    }
}
