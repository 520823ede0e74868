/*
 * Drives the setup wizard in a headless Avalonia window, one scenario per test, with a Sandbox
 * supplying the services and MainWindowViewModel. Show opens the window, Shows finds the view
 * bound to the current page and Next steps forward through the view model's command.
 * WaitUntilFinished polls until an install or uninstall ends. The helpers pump
 * Dispatcher.UIThread.RunJobs before reading views, so queued bindings and page changes have been
 * applied. The tests cover a full install, a failing script, choices kept when going back,
 * updating an existing installation, the destination kept by pre-options, uninstall and
 * cancelling.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.ViewModels;
using Keysight.SmartInstaller.ViewModels.Pages;
using Keysight.SmartInstaller.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Keysight.SmartInstaller.Tests;

/// <summary>
/// The wizard in a headless window, with the view models as the program's container builds them.
/// </summary>
public class WizardTests
{
    /// <summary>
    /// Must be called before the lifetime's main window is needed, since it replaces that window
    /// twice.
    /// </summary>
    private static MainWindow Show(MainWindowViewModel main)
    {
        // The window hooks Exit to the Closing of the lifetime's main window when it activates: a window that is never
        // closed stands there until then, so that no window's Closing ends the test run.
        TestAppBuilder.Lifetime.MainWindow = new Window();
        var window = new MainWindow { DataContext = main };
        window.Show();
        // Pumping builds the window's template and first page, so the one transitioning control
        // can be found; Single fails unless there is exactly one.
        Dispatcher.UIThread.RunJobs();
        // Pages change at once, so that the page left is deactivated when the next one shows.
        window.GetVisualDescendants().OfType<TransitioningContentControl>().Single().PageTransition = null;
        // Only after the first page is up does the real window take the placeholder's place, so
        // dialogs and the clipboard now attach to it.
        TestAppBuilder.Lifetime.MainWindow = window;
        return window;
    }

    // The view that the window shows for the current page.
    private static T Shows<T>(MainWindow window, MainWindowViewModel main) where T : Control
    {
        Dispatcher.UIThread.RunJobs();
        // Fails the test unless exactly one view of type T is bound to the current page.
        return window.GetVisualDescendants().OfType<T>().Single(view => view.DataContext == main.CurrentPage);
    }

    private static void Next(MainWindowViewModel main)
    {
        Dispatcher.UIThread.RunJobs();
        // Asserting CanExecute first makes a blocked Next fail here, rather than leaving the test
        // on the wrong page.
        Assert.True(main.NavigateNextCommand.CanExecute(null));
        main.NavigateNextCommand.Execute(null);
    }

    private static void WaitUntilFinished(MainWindowViewModel main)
    {
        // Polls every 20 ms for up to 60 seconds, pumping the dispatcher each time so progress
        // reaches the view model; on timeout the assert below fails.
        for (var end = DateTime.Now.AddSeconds(60); !main.IsFinished && DateTime.Now < end; Thread.Sleep(20))
            Dispatcher.UIThread.RunJobs();
        Assert.True(main.IsFinished);
    }

    private static T Find<T>(Control view, string content) where T : ContentControl =>
        view.GetVisualDescendants().OfType<T>().Single(control => (string?)control.Content == content);

    [AvaloniaFact]
    public void Install_GoesThroughEveryPage()
    {
        // Disposal at the end of the test restores HOME, PATH and the current directory and
        // deletes the sandbox folder.
        using var sandbox = new Sandbox();
        var main = sandbox.Services().GetRequiredService<MainWindowViewModel>();
        var window = Show(main);

        Shows<WelcomeView>(window, main);
        Next(main);
        var license = Shows<LicenseView>(window, main);
        // Next is blocked until the agreement is accepted; going back and forward again must still
        // work.
        Assert.False(main.NavigateNextCommand.CanExecute(null));
        main.NavigatePreviousCommand.Execute(null);
        Shows<WelcomeView>(window, main);
        Next(main);
        // The view is looked up again after returning, rather than reusing the earlier reference.
        license = Shows<LicenseView>(window, main);
        Find<RadioButton>(license, "I accept the agreement").IsChecked = true;
        Next(main);

        var options = Shows<OptionsView>(window, main);
        Assert.True(Find<CheckBox>(options, "Editor").IsChecked);
        // Editor starts checked and Examples cannot be changed; Drivers is then added to the
        // choice.
        Assert.False(Find<CheckBox>(options, "Examples").IsEnabled);
        Find<CheckBox>(options, "Drivers").IsChecked = true;
        Next(main);

        var destination = Shows<DestinationView>(window, main).GetVisualDescendants().OfType<TextBox>().Single();
        Assert.True(destination.IsEnabled);
        destination.Text = sandbox.Destination;
        // On the destination page the Next button turns into Install, because installation starts
        // from there.
        Assert.Equal("Install", main.NextButtonTitle);
        Next(main);

        var install = (InstallViewModel)Shows<InstallView>(window, main).DataContext!;
        WaitUntilFinished(main);
        Assert.Equal(ProgressState.Success, install.State);
        Assert.Equal("Installation completed", install.Status);
        // Exactly these four package folders exist, in sorted order; Examples, which could not be
        // chosen, is absent.
        Assert.Equal(["Core", "Drivers", "Editor", "OpenTAP"], sandbox.InstalledPackages());

        install.SelectedMessages.Add(install.LogMessages.Single(m => m.Message == "Installed Drivers version 2.0.0"));
        install.CopyCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // Selecting one log line and copying it puts just that line, with a newline, on the
        // window's clipboard; the pump lets the copy finish first.
        Assert.Equal("Installed Drivers version 2.0.0" + Environment.NewLine, window.Clipboard!.TryGetTextAsync().Result);
    }

    [AvaloniaFact]
    public void FailedInstall_ShowsTheError()
    {
        using var sandbox = new Sandbox();
        // The configured script step now exits with code 3, so the install action fails.
        sandbox.EditConfiguration("echo Configured the sample test suite", "exit 3");
        var main = sandbox.Services("--dest", sandbox.Destination).GetRequiredService<MainWindowViewModel>();
        var window = Show(main);
        // Four Next calls go from Welcome to License, then Options, then Destination, and finally
        // start installing.
        Next(main);
        ((LicenseViewModel)main.CurrentPage).LicenseAccepted = true;
        Next(main);
        Next(main);
        Next(main);

        var install = (InstallViewModel)Shows<InstallView>(window, main).DataContext!;
        WaitUntilFinished(main);
        Assert.Equal(ProgressState.Failed, install.State);
        Assert.Equal("Failed to install: Failed to execute action", install.Status);
        // At least one error-level message must reach the install page's log.
        Assert.Contains(install.LogMessages, m => m.LogLevel == Avalonia.Logging.LogEventLevel.Error);
    }

    [AvaloniaFact]
    public void Options_HandTheCheckedBitnessAndOptionsOnWhenLeft()
    {
        using var sandbox = new Sandbox();
        // Adds a second, 32-bit package entry before the closing tag, so that an x86 choice can be
        // found on the options page.
        sandbox.EditConfiguration("</OpenTap>", "  <PackageSpecifier Name=\"OpenTAP\" Version=\"9.29.0\" OS=\"Linux\" Architecture=\"x86\" />\n  </OpenTap>");
        var services = sandbox.Services();
        var main = services.GetRequiredService<MainWindowViewModel>();
        var window = Show(main);
        Next(main);
        ((LicenseViewModel)main.CurrentPage).LicenseAccepted = true;
        Next(main);

        var options = Shows<OptionsView>(window, main);
        Find<RadioButton>(options, "x86").IsChecked = true;
        Find<CheckBox>(options, "Drivers").IsChecked = true;
        Next(main);
        Shows<DestinationView>(window, main);
        // Going back from Destination must show the options page with the earlier choices still
        // set.
        main.NavigatePreviousCommand.Execute(null);
        options = Shows<OptionsView>(window, main);
        Assert.True(Find<RadioButton>(options, "x86").IsChecked);
        Assert.True(Find<CheckBox>(options, "Drivers").IsChecked);
        Next(main);
        Shows<DestinationView>(window, main);

        // Leaving the options page wrote the choices into the shared context: X86 bitness, and
        // Drivers as a default after Editor.
        var configuration = services.GetRequiredService<InstallationContext>().InstallConfiguration;
        Assert.Equal(InstallationOption.X86, configuration.InstallationOption);
        Assert.Equal(["Editor", "Drivers"], configuration.Options.Where(o => o.IsDefault).Select(o => o.Name));
    }

    [AvaloniaFact]
    public void ExistingInstallation_IsDetectedAndUpdatedInPlace()
    {
        using var sandbox = new Sandbox();
        // A first command-line install into Destination gives the wizard an existing installation
        // to find.
        sandbox.Run("--dest", sandbox.Destination);
        var main = sandbox.Services().GetRequiredService<MainWindowViewModel>();
        var window = Show(main);
        Next(main);
        ((LicenseViewModel)main.CurrentPage).LicenseAccepted = true;
        Next(main);

        // With an installation present, a pre-options page follows the license page.
        var preOptions = Shows<PreOptionsView>(window, main);
        // Its only check box is hidden, and keeping the existing version is the preselected
        // choice.
        Assert.False(preOptions.GetVisualDescendants().OfType<CheckBox>().Single().IsVisible);
        Assert.True(Find<RadioButton>(preOptions, "Keep existing OpenTAP version and only install packages if not already installed in a newer version").IsChecked);
        Next(main);
        Shows<OptionsView>(window, main);
        Next(main);

        var destination = Shows<DestinationView>(window, main).GetVisualDescendants().OfType<TextBox>().Single();
        // The destination is locked to the existing installation's folder.
        Assert.False(destination.IsEnabled);
        Assert.Equal(sandbox.Destination, destination.Text);
    }

    [AvaloniaFact]
    public void PreOptions_KeepTheConfiguredDestination()
    {
        using var sandbox = new Sandbox();
        var services = sandbox.Services("--dest", sandbox.Destination);
        // Resolving the view model alone is enough to make it act on the context's destination.
        services.GetRequiredService<PreOptionsViewModel>();
        Assert.Equal(sandbox.Destination, services.GetRequiredService<InstallationContext>().InstallConfiguration.Destination);

        // An installation of the configured bitness, while the command line asks for another one.
        sandbox.Run("--dest", sandbox.Destination);
        // This time there is no --dest, and the bitness differs from the installed one; the
        // destination must still be the installed folder.
        services = sandbox.Services("--bitness", "x86");
        services.GetRequiredService<PreOptionsViewModel>();
        Assert.Equal(sandbox.Destination, services.GetRequiredService<InstallationContext>().InstallConfiguration.Destination);
    }

    [AvaloniaFact]
    public void Uninstall_FollowsTheRemoveBox()
    {
        using var sandbox = new Sandbox();
        sandbox.Run("--dest", sandbox.Destination);
        var main = sandbox.Services("--uninstall").GetRequiredService<MainWindowViewModel>();
        var window = Show(main);

        Shows<WelcomeView>(window, main);
        Next(main);
        // In uninstall mode the options page follows Welcome directly and offers the remove box,
        // checked at first.
        var remove = Find<CheckBox>(Shows<OptionsView>(window, main), "Completely remove existing installation folder, including packages and settings.");
        Assert.True(remove.IsChecked);
        // Unchecking the box blocks Next; the pump lets CanExecute update before the check.
        remove.IsChecked = false;
        Dispatcher.UIThread.RunJobs();
        Assert.False(main.NavigateNextCommand.CanExecute(null));
        remove.IsChecked = true;
        Assert.Equal("Uninstall", main.NextButtonTitle);
        Next(main);

        Assert.Equal("Uninstall", Shows<InstallView>(window, main).ViewModel!.PageName);
        WaitUntilFinished(main);
        // Both the installation folder and the registration file under HOME must be gone.
        Assert.False(Directory.Exists(sandbox.Destination));
        Assert.False(File.Exists(sandbox.Registration));
    }

    [AvaloniaFact]
    public void Cancel_AsksToExitAndNoKeepsTheWindow()
    {
        using var sandbox = new Sandbox();
        var main = sandbox.Services().GetRequiredService<MainWindowViewModel>();
        var window = Show(main);

        // Exit opens a confirmation dialog owned by the window instead of closing it.
        main.ExitCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var dialog = Assert.Single(window.OwnedWindows);
        Assert.Equal("Exit Setup", dialog.Title);
        // The No button is clicked by raising its Click event directly.
        Find<Button>(dialog, "No").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        // After No, the dialog is gone, the window stays open and the wizard remains on its first
        // page.
        Assert.Empty(window.OwnedWindows);
        Assert.True(window.IsVisible);
        Assert.IsType<WelcomeViewModel>(main.CurrentPage);
    }
}
