/*
 * Runs the install service on a background thread when the page is activated, and reports progress
 * through title, description, status and a log list. The platform installer's log callbacks are
 * posted to the UI thread. There, each message is added to LogMessages unless the install is
 * quiet, and is always forwarded to the log sink. When the run ends, State becomes Success or
 * Failed and exception details are logged. A DotNetInstallException also shows a dialog, opens a
 * download page and exits the process. Completed is raised after either outcome.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Logging;
using Avalonia.Threading;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using Keysight.SmartInstaller.Services;
using MsBox.Avalonia.Enums;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Text;
using System.Windows.Input;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class InstallViewModel : PageViewModelBase
{
    private readonly InstallationContext _context;
    private readonly InstallService _installService;
    /// <summary>
    /// Read once from the configuration; it chooses the title, description, status text and
    /// PageName.
    /// </summary>
    private readonly bool _uninstalling;
    private string _status;
    private string _title;
    private string _description;
    private ProgressState _state;
    private ObservableCollection<LogMessage> _logMessages;
    public ICommand CopyCommand { get; }
    /// <summary>
    /// Filled by the view's selection; CopyCommand reads it.
    /// </summary>
    public ObservableCollection<LogMessage> SelectedMessages { get; set; }
    public override bool CanNavigateNext => false;
    public override bool CanNavigatePrevious => false;

    public event EventHandler? Completed;

    private ILogSink Log { get; }
    public override string PageName => _uninstalling ? "Uninstall" : "Install";
    public string Status
    {
        get => _status;
        set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    /// <summary>
    /// The view shows what is added here, and additions only happen on the UI thread through the
    /// dispatcher posts set up in the constructor.
    /// </summary>
    public ObservableCollection<LogMessage> LogMessages
    {
        get => _logMessages;
        set => _logMessages = value;
    }

    public ProgressState State
    {
        get => _state;
        set => this.RaiseAndSetIfChanged(ref _state, value);
    }

    public string Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    public InstallViewModel(InstallationContext context, InstallService installService, IPlatformInstaller platformInstaller, ILogSink log)
    {
        _context = context;
        _installService = installService;
        _uninstalling = context.InstallConfiguration.IsUninstall;
        Log = log;
        LogMessages = new ObservableCollection<LogMessage>();
        SelectedMessages = new ObservableCollection<LogMessage>();
        CopyCommand = ReactiveCommand.CreateFromTask(CopyToClipboardAsync);

        var name = context.Installer.Name;
        Title = _uninstalling ? $"Uninstalling {name}" : $"Installing {name}";
        Description = _uninstalling
            ? $"Please wait while Setup uninstalls {name} from your computer."
            : $"Please wait while Setup installs {name} on your computer.";
        Status = _uninstalling ? "Uninstalling..." : "Installing...";

        // The installer runs on a thread-pool thread (see RunAsync), so each callback is posted to
        // the UI thread before it touches the bound collection.
        platformInstaller.LogHeader = message => Dispatcher.UIThread.Post(() => LogHeader(message));
        platformInstaller.LogInfo = message => Dispatcher.UIThread.Post(() => LogInfo(message));
        platformInstaller.LogError = message => Dispatcher.UIThread.Post(() => LogError(message));
        platformInstaller.LogWarning = message => Dispatcher.UIThread.Post(() => LogWarning(message));

        // Each activation starts a new run of the install service.
        this.WhenActivated(disposables =>
        {
            RunAsync();
            Disposable.Create(() => { }).DisposeWith(disposables);
        });
    }

    /// <summary>
    /// Any exception from Run or from Success lands in the catch, so State always ends as Success
    /// or Failed before Completed fires.
    /// </summary>
    private async void RunAsync()
    {
        try
        {
            await Task.Run(_installService.Run);
            Success();
        }
        catch (Exception exception)
        {
            Fail(exception);
            // Fail runs first so the error is logged. ManualInstallDotnet is not awaited, so
            // Completed is raised while its dialog is still open.
            if (exception is DotNetInstallException)
                ManualInstallDotnet();
        }

        Completed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Waits for the dialog to close, whatever its result, then opens the browser and ends the
    /// process with exit code 0.
    /// </summary>
    public async void ManualInstallDotnet()
    {
        var result = await DialogHelper.CreateDialog("Unable to install .NET",
            "Please install .NET 9 manually and then try to run the installer again.", ButtonEnum.Ok);
        // Open the URL in the default browser
        Uri url = new Uri("https://dotnet.microsoft.com/en-us/download/dotnet/9.0");
     
        var myWindow =
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow;
     
        var topLevel = TopLevel.GetTopLevel(myWindow);
     
        await topLevel.Launcher.LaunchUriAsync(url);
        Environment.Exit(0);
    }

    private async Task CopyToClipboardAsync()
    {
        // Does nothing when no messages are selected; otherwise each selected message goes on its
        // own line.
        if (SelectedMessages.Count > 0)
        {
            var selectedText = new StringBuilder();

            foreach (var item in SelectedMessages)
            {
                selectedText.AppendLine(item.Message);
            }

            var myWindow =
                (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                ?.MainWindow;

            IClipboard? clipboard = TopLevel.GetTopLevel(myWindow).Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(selectedText.ToString());
            }
        }
    }

    private void LogHeader(string message)
    {
        if (message is null)
        {
            return;
        }

        // Trailing line breaks are trimmed so each entry shows as one line; LogError and
        // LogWarning keep theirs.
        message = message.TrimEnd('\n', '\r');
        // Quiet only hides the on-screen list; the sink below still receives every message.
        if (!_context.InstallConfiguration.Quiet)
        {
            LogMessages.Add(new LogMessage(message) { IsHeader = true });
        }

        Log.Log(LogEventLevel.Information, "Install", this, message);
    }

    private void LogInfo(string message)
    {
        if (message is null)
        {
            return;
        }
        
        message = message.TrimEnd('\n', '\r');
        if (!_context.InstallConfiguration.Quiet)
        {
            LogMessages.Add(new LogMessage(message));
        }

        Log.Log(LogEventLevel.Information, "Install", this, message);
    }

    private void LogError(string message)
    {
        if (message is null)
        {
            return;
        }

        if (!_context.InstallConfiguration.Quiet)
        {
            LogMessage log = new LogMessage(message) { LogLevel = LogEventLevel.Error };
            LogMessages.Add(log);
        }

        Log.Log(LogEventLevel.Error, "Install", this, message);
    }

    private void LogWarning(string message)
    {
        if (message is null)
        {
            return;
        }

        if (!_context.InstallConfiguration.Quiet)
        {
            LogMessage log = new LogMessage(message) { LogLevel = LogEventLevel.Warning };
            LogMessages.Add(log);
        }

        Log.Log(LogEventLevel.Warning, "Install", this, message);
    }

    private void Success()
    {
        State = ProgressState.Success;
        Status = "Installation completed";
    }

    /// <summary>
    /// Only one level of inner exception is logged, under an "Inner exception:" line that starts
    /// with a line break.
    /// </summary>
    private void Fail(Exception exception)
    {
        State = ProgressState.Failed;
        Status = $"Failed to install: {exception.Message}";
        LogException(exception);
        if (exception.InnerException == null)
        {
            return;
        }
        LogError($"{Environment.NewLine}Inner exception:");
        LogException(exception.InnerException);
    }

    /// <summary>
    /// Stack traces are written only in verbose mode: the header is logged as an error and the
    /// trace as info.
    /// </summary>
    public void LogException(Exception exception)
    {
        LogError(exception.Message);
        if (_context.InstallConfiguration.Verbose == false || exception.StackTrace == null)
        {
            return;
        }
        LogError("StackTrace:");
        LogInfo(exception.StackTrace);
    }
}
