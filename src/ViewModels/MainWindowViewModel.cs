/*
 * Drives the installer wizard window. The constructor picks branding assets, builds an ordered
 * list of page view models from the service provider based on the uninstall, licence and
 * existing-installation settings, and starts a single-session lock. The next and previous commands
 * move CurrentPage one step along that list, are enabled by the current page's own flags, and
 * refresh the computed next-button caption. The install page's Completed event marks the session
 * finished, which lets Exit skip its confirmation. Closing the window and ExitCommand both end up
 * in Exit, which aborts helper processes, releases the lock if held, cleans up extracted resources
 * and ends the process.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;
using MsBox.Avalonia.Enums;
using ReactiveUI;
using System.Linq;
using System.Threading;
using System.ComponentModel;

namespace Keysight.SmartInstaller.ViewModels;

public class MainWindowViewModel : ViewModelBase, IActivatableViewModel
{
    private readonly InstallationContext _context;
    private readonly ResourceExtractor _resourceExtractor;
    private ObservableCollection<PageViewModelBase> _pages;
    private PageViewModelBase _currentPage;
    private bool _keepExisting;
    private bool _isUninstall;
    /// <summary>
    /// True when the configuration reports an existing installation; decides whether a pre-options
    /// page is inserted ahead of the options page.
    /// </summary>
    private bool HasPreOptions { get; }
    private string _nextButtonTitle;
    private bool _isUnpacked = true;
    public ICommand NavigateNextCommand { get; }
    public ICommand NavigatePreviousCommand { get; }
    public ICommand ExitCommand { get; }
    /// <summary>
    /// Set when the install page reports completion, or just before the lock loop ends the process;
    /// Exit reads it to skip the confirmation dialog.
    /// </summary>
    private bool _isFinished;
    public bool IsFinished {
        get => _isFinished;
        private set => this.RaiseAndSetIfChanged(ref _isFinished, value);
    }

    public ObservableCollection<PageViewModelBase> Pages
    {
        get => _pages;
        private init => this.RaiseAndSetIfChanged(ref _pages, value);
    }

    public PageViewModelBase CurrentPage
    {
        get => _currentPage;
        private set => this.RaiseAndSetIfChanged(ref _currentPage, value);
    }

    public bool KeepExisting
    {
        get => _keepExisting;
        private set => this.RaiseAndSetIfChanged(ref _keepExisting, value);
    }

    public bool IsUninstall
    {
        get => _isUninstall;
        private set => this.RaiseAndSetIfChanged(ref _isUninstall, value);
    }

    public string NextButtonTitle
    {
        get
        {
            // Uninstall on the options page is checked first; && binds tighter than ||, so the
            // destination page always reads Install, while the options page does so only when
            // KeepExisting is true.
            if (_isUninstall && CurrentPage.GetType() == typeof(OptionsViewModel))
                return "Uninstall";
            if (KeepExisting && CurrentPage.GetType() == typeof(OptionsViewModel) ||
                CurrentPage.GetType() == typeof(DestinationViewModel))
                return "Install";
            return "Next";
        }
        set => this.RaiseAndSetIfChanged(ref _nextButtonTitle, value);
    }

    private string _applicationName;
    public string ApplicationName
    {
        get => _applicationName;
        set => this.RaiseAndSetIfChanged(ref _applicationName, value);
    }

    public bool IsUnpacked
    {
        get => _isUnpacked;
        set => this.RaiseAndSetIfChanged(ref _isUnpacked, value);
    }

    private WindowIcon _appIcon;
    public WindowIcon AppIcon
    {
    	get => _appIcon;
        set => this.RaiseAndSetIfChanged(ref _appIcon, value);
    }

    private Bitmap _sideImage;
    public Bitmap SideImage
    {
    	get => _sideImage;
        set => this.RaiseAndSetIfChanged(ref _sideImage, value);
    }

    public ViewModelActivator Activator { get; }
    public MainWindowViewModel(IServiceProvider serviceProvider, InstallationContext context, ResourceExtractor resourceExtractor)
    {
        _context = context;
        _resourceExtractor = resourceExtractor;
        // The default icon and side image load first and are replaced only when the installer
        // settings name the alternate brand, compared case-insensitively through ToLower.
        AppIcon = new WindowIcon(AssetLoader.Open(new Uri("avares://Installer/Assets/DefaultIcon.ico")));
        if (context.Installer.SetupIcon.ToLower() == "opentap")
        {
            AppIcon = new WindowIcon(AssetLoader.Open(new Uri("avares://Installer/Assets/opentapIcon.ico")));
        }
        SideImage = new Bitmap(AssetLoader.Open(new Uri("avares://Installer/Assets/SideImage.png")));
        if (context.Installer.SideImage.ToLower() == "opentap")
        {
            SideImage = new Bitmap(AssetLoader.Open(new Uri("avares://Installer/Assets/Logo.png")));
        }
        
        IsUninstall = context.InstallConfiguration.IsUninstall;
        ApplicationName = _context.Installer.Name;
        HasPreOptions = _context.InstallConfiguration.ExistingInstallation != null;

        // Uninstall runs a three-page flow, while install adds the destination and failure pages.
        if (IsUninstall)
            Pages = new ObservableCollection<PageViewModelBase>
            {
                serviceProvider.GetRequiredService<WelcomeViewModel>(),
                serviceProvider.GetRequiredService<OptionsViewModel>(),
                serviceProvider.GetRequiredService<InstallViewModel>()
            };
        else
            Pages = new ObservableCollection<PageViewModelBase>
            {
                serviceProvider.GetRequiredService<WelcomeViewModel>(),
                serviceProvider.GetRequiredService<OptionsViewModel>(),
                serviceProvider.GetRequiredService<DestinationViewModel>(),
                serviceProvider.GetRequiredService<InstallViewModel>(),
                serviceProvider.GetRequiredService<FailedViewModel>()
            };
        
        // Sets the backing field without raising a notification, before the optional inserts;
        // those go at index 1 or later, so the welcome page stays current.
        _currentPage = Pages.First();

        // Example: an install with licence text and an existing installation starts as Welcome,
        // Options, Destination, Install, Failed. The licence page goes in at 1, then the
        // pre-options page goes in at the options page's new index 2, giving Welcome, License,
        // PreOptions, Options, Destination, Install, Failed.
        if (!string.IsNullOrWhiteSpace(_context.Installer.EULA) && !IsUninstall)
            Pages.Insert(1, serviceProvider.GetRequiredService<LicenseViewModel>());

        if (HasPreOptions && !IsUninstall)
        {
            var options = Pages.FirstOrDefault(x => x.GetType() == typeof(OptionsViewModel));
            if (options != null)
            {
                var index = Pages.IndexOf(options);
                Pages.Insert(index, serviceProvider.GetRequiredService<PreOptionsViewModel>());
            }
        }

        // WhenAnyValue follows the CurrentPage chain, so the enabled state is re-evaluated both
        // when the page changes and when that page's own flag changes.
        NavigateNextCommand = ReactiveCommand.Create(
            NavigateNext, this.WhenAnyValue(x => x.CurrentPage.CanNavigateNext));
        NavigatePreviousCommand = ReactiveCommand.Create(
            NavigatePrevious, this.WhenAnyValue(x => x.CurrentPage.CanNavigatePrevious));
        ExitCommand = ReactiveCommand.Create<Task>(Exit);

        Activator = new ViewModelActivator();

        // Only the first install page in the list is watched; its completion lets Exit close
        // without asking.
        if (Pages.FirstOrDefault(x => x is InstallViewModel) is InstallViewModel installViewModel)
        {
            installViewModel.Completed += (_, _) =>
            {
                IsFinished = true;
            };
        }
        
        // Called without awaiting, so the lock loop and any dialogs it shows keep running after
        // the constructor returns.
        LockInstallerSession();
        
        this.WhenActivated(OnActivated);
    }

    /// <summary>
    /// A named mutex, so it is shared by every process that opens the same name.
    /// </summary>
    private static readonly Mutex SmartInstallerLock = new(false, "OpenTAP SmartInstaller Lock");
    private bool _hasInstallerLock;
    /// <summary>
    /// WaitOne(0) polls without blocking, and each result is stored in _hasInstallerLock so Exit
    /// knows whether to release it. Uninstall stops trying and proceeds without the lock.
    /// Interactively, OK polls again and re-shows the dialog while the lock is still held, and
    /// Cancel ends the process. In quiet mode the first failed poll prints a notice and exits.
    /// </summary>
    private async void LockInstallerSession()
    {
        while (!(_hasInstallerLock = SmartInstallerLock.WaitOne(0)))
        {
            if (IsUninstall)
                break;
            var quiet = _context.InstallConfiguration.Quiet;

            if (!quiet)
                quiet = await DialogHelper.CreateDialog("Installer is already running",
                    $"{_context.Installer.Name} has detected that an installer is already running.\n\nPlease close the installer now, " +
                    "then click OK to continue, or Cancel to exit.", ButtonEnum.OkCancel) ==
                        ButtonResult.Cancel;
            
            if (!quiet) continue;
            
            if (_context.InstallConfiguration.Quiet)
            {
                Console.WriteLine($"{_context.Installer.Name} has detected that an installer is already running.\n\nPlease close the installer now.");
            }
            IsFinished = true;
            Environment.Exit(0);
            break;
        }
    }
    /// <summary>
    /// Relies on the command's enabled state to keep the index inside the list. Landing on the
    /// pre-options page switches on the options page that follows it.
    /// </summary>
    private void NavigateNext()
    {
        var newIndex = Pages.IndexOf(CurrentPage) + 1;
        CurrentPage = Pages[newIndex];

        if (CurrentPage.GetType() == typeof(PreOptionsViewModel))
        {
            var options = Pages.FirstOrDefault(x => x.GetType() == typeof(OptionsViewModel));
            if (options != null)
            {
                var index = Pages.IndexOf(options);
                Pages[index].On = true;
            }
        }
        this.RaisePropertyChanged(nameof(NextButtonTitle));
    }

    /// <summary>
    /// Mirrors NavigateNext one step back and again refreshes the computed caption.
    /// </summary>
    private void NavigatePrevious()
    {
        var newIndex = Pages.IndexOf(CurrentPage) - 1;
        CurrentPage = Pages[newIndex];
        this.RaisePropertyChanged(nameof(NextButtonTitle));
    }

    /// <summary>
    /// Confirmation is asked only when interactive and unfinished, and any answer but Yes keeps
    /// setup open. Otherwise helper processes are aborted, then the mutex is released only if this
    /// instance acquired it, since releasing an unowned mutex throws, then extracted resources are
    /// removed, and only then does the process end.
    /// </summary>
    private async Task Exit()
    {
        if(!_context.InstallConfiguration.Quiet && !IsFinished)
            if (await DialogHelper.CreateDialog("Exit Setup",
                $"Setup is not complete. If you exit now, the program will not be installed." +
                $"\n\nYou may run Setup again at another time to complete the installation." +
                $"\n\nExit Setup?", ButtonEnum.YesNo) !=
                ButtonResult.Yes)
                return;
        ProcessHelpers.Abort();
        if (_hasInstallerLock)
            SmartInstallerLock.ReleaseMutex();
        _resourceExtractor.Cleanup();
        Environment.Exit(0);
    }

    private async Task Exit(CancelEventArgs e)
    {
        // Cancelling first keeps the window open during the await; if the user confirms, Exit ends
        // the process rather than letting the close finish.
        e.Cancel = true;
        await Exit();
    }

    private void OnActivated(CompositeDisposable disposables)
    {
        if (Application.Current?.ApplicationLifetime is ClassicDesktopStyleApplicationLifetime desktop)
        {
            // Routes the main window's close through the same confirmation and cleanup as
            // ExitCommand.
            desktop.MainWindow!.Closing += async (s, e) => await Exit(e);
        }

        Disposable.Create(() => {}).DisposeWith(disposables);
    }
}
