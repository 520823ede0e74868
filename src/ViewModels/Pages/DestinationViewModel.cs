/*
 * Lets the user choose the installation folder and keeps that choice in sync with the shared
 * install configuration. Each time the page is activated, it decides whether the install is clean,
 * reuses the existing installation's location when it is not, and loads Destination into
 * InstallationPath. A subscription then copies every non-null path change back to Destination. The
 * select command opens a single-folder picker on the main window, starting from the current path.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Logging;
using Avalonia.Platform.Storage;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using ReactiveUI;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace Keysight.SmartInstaller.ViewModels.Pages
{
    public class DestinationViewModel : PageViewModelBase
    {
        private string _installationPath;
        private string _installationName;
        private bool _isCleanInstallation;
        public override bool CanNavigateNext => true;

        public override bool CanNavigatePrevious => true;

        public ICommand SelectDestinationCommand { get; }

        public string InstallationName
        {
            get => _installationName;
            set => this.RaiseAndSetIfChanged(ref _installationName, value);
        }
        

        public string InstallationPath
        {
            get => _installationPath;
            set => this.RaiseAndSetIfChanged(ref _installationPath, value);
        }
        
        public bool IsCleanInstallation
        {
            get => _isCleanInstallation;
            set => this.RaiseAndSetIfChanged(ref _isCleanInstallation, value);
        }

        public DestinationViewModel(InstallationContext context)
        {
            // The command captures the same context as the constructor, so the picker writes into
            // the configuration this page was built with.
            SelectDestinationCommand = ReactiveCommand.Create(() => { SelectPath(context); });
            this.InstallationName = context.Installer.Name;

            // This block runs on every activation, so returning to this page re-reads the
            // configuration and can overwrite a path typed earlier when an existing installation
            // applies.
            this.WhenActivated(disposables =>
            {
                // The install is clean when Clean is set or no existing installation was found.
                // For example, Clean false with an existing installation present gives false, and
                // that installation's Location replaces Destination.
                this.IsCleanInstallation = context.InstallConfiguration.Clean || context.InstallConfiguration.ExistingInstallation is null;
                string? existingPath = context.InstallConfiguration.ExistingInstallation?.Location;
                if (!this.IsCleanInstallation && existingPath is not null)
                {
                    context.InstallConfiguration.Destination = existingPath;
                }
                
                this.InstallationPath = context.InstallConfiguration.Destination;
               
                // Registers a no-op disposable so the activation block has a cleanup entry.
                Disposable.Create(() => { }).DisposeWith(disposables);
            });

            // WhenAnyValue also emits the current value when subscribing, so the null check stops
            // the initial unset path from clearing Destination.
            this.WhenAnyValue(x => x.InstallationPath).Subscribe(path =>
            {
                if (path is not null)
                {
                    context.InstallConfiguration.Destination = path;
                }
            });
        }

        /// <summary>
        /// This is async void, so the exceptions thrown below surface on the UI context instead of
        /// reaching the command caller.
        /// </summary>
        public async void SelectPath(InstallationContext context)
        {
            // A classic desktop lifetime is required to reach the main window; any other lifetime
            // throws.
            var lifetime = (Application.Current?.ApplicationLifetime as
                IClassicDesktopStyleApplicationLifetime);
            if (lifetime == null)
            {
                throw new Exception("Can't find application lifetime");
            }

            var topLevel = TopLevel.GetTopLevel(lifetime.MainWindow);
            if (topLevel == null)
            {
                throw new Exception("Can't find application top level window");
            }

            var storageProvider = topLevel.StorageProvider;
            var options = new FolderPickerOpenOptions()
            {
                Title = "Select Destination",
                AllowMultiple = false,
                SuggestedStartLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(InstallationPath)
            };

            var result = await storageProvider.OpenFolderPickerAsync(options);
            // Cancelling the picker yields an empty list, which leaves InstallationPath unchanged.
            if (result.Count > 0)
            {
                // Trailing separators are trimmed, e.g. "C:\Apps\" becomes "C:\Apps".
                InstallationPath = result.FirstOrDefault()?.Path.LocalPath.TrimEnd(['\\','/']);
            }

            // This runs even after a cancel, rewriting Destination with the current path.
            context.InstallConfiguration.Destination = InstallationPath;
        }
    }
}
