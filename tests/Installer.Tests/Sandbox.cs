/*
 * Gives each test an isolated environment and puts the old one back on disposal. The constructor
 * records the current directory, HOME and PATH, points them at a fresh temp folder, puts the
 * stubs' pkexec folder first on PATH and extracts the payload there. Services builds the program's
 * container for a command line, sends every log callback into Log and loads the installation
 * context. Run drives the install service through that container, while RunProgram starts the
 * built program as a separate process. Directory and environment are process-wide, so two
 * sandboxes must not be alive at once.
 */
using System.Diagnostics;
using Keysight.SmartInstaller.Extensions;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using Keysight.SmartInstaller.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Keysight.SmartInstaller.Tests;

/// <summary>
/// A temporary start folder and HOME, with the pkexec stand-in first on PATH and the installer's payload unpacked as
/// the current directory, as the program does at its start.
/// </summary>
public sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Resolved five folder levels above the test output folder, so it depends on where the build
    /// puts the test binaries.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
    /// <summary>
    /// Captured by field initializers before the constructor body changes them, so Dispose can
    /// restore them; a null HOME or PATH is restored as unset.
    /// </summary>
    private readonly string _startDirectory = Directory.GetCurrentDirectory();
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly ResourceExtractor _payload = new();

    /// <summary>
    /// A new, uniquely named folder per sandbox; Dispose deletes it with everything in it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("SmartInstallerTests-").FullName;
    public string Home => Path.Combine(Root, "home");
    public string Destination => Path.Combine(Root, "Test Suite");
    public string Registration => Path.Combine(Home, ".local/share/Keysight/7B0E5E52-3C4A-4D36-9A57-2F1D6C0A9E11");
    public string Shortcut => Path.Combine(Home, ".local/share/applications/keysight_sample_test_suite.desktop");
    public List<string> Log { get; } = new();

    public Sandbox()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        // Prepending with ':' makes a pkexec in the stubs folder win over any pkexec further along
        // the existing PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "pkexec") + ":" + _path);
        // From here on Root is the current directory, and EditConfiguration looks for the
        // extracted Files folder there.
        Directory.SetCurrentDirectory(Root);
        _payload.Extract();
    }

    public string[] InstalledPackages() =>
        Directory.GetDirectories(Path.Combine(Destination, "Packages")).Select(Path.GetFileName).Order().ToArray()!;

    public void EditConfiguration(string text, string replacement)
    {
        var file = Path.Combine(Directory.GetCurrentDirectory(), "Files", "SmartInstaller.Config.xml");
        // Every occurrence is replaced, and missing text leaves the file unchanged; tests call
        // this before Services.
        File.WriteAllText(file, File.ReadAllText(file).Replace(text, replacement));
    }

    /// <summary>The program's services, with the given command line and the context loaded as at the start.</summary>
    public ServiceProvider Services(params string[] args)
    {
        var parser = new ArgumentsParser();
        // Options that take a value, each with its first letter as the short form; the seven
        // letters used here are all different.
        foreach (var name in new[] { "dest", "option", "bitness" })
            parser.AllOptions.Add(name, name[0], true, "");
        foreach (var name in new[] { "uninstall", "quiet", "verbose", "clean" })
            parser.AllOptions.Add(name, name[0], false, "");

        // The parsed arguments are registered as a singleton, so every service the container
        // builds sees this command line.
        var services = new ServiceCollection().AddCommonServices().AddSingleton(parser.Parse(args)).BuildServiceProvider();
        var installer = services.GetRequiredService<IPlatformInstaller>();
        // All four log levels go to Log with trailing whitespace trimmed, so tests can match whole
        // lines.
        installer.LogHeader = installer.LogInfo = installer.LogWarning = installer.LogError = message => Log.Add(message.TrimEnd());
        // The context is loaded before the provider is returned, so callers can resolve view
        // models or InstallService at once.
        services.GetRequiredService<InstallationContext>().Load(installer);
        return services;
    }

    /// <summary>Runs the install or uninstall sequence for the command line.</summary>
    public InstallationContext Run(params string[] args)
    {
        var services = Services(args);
        // Runs synchronously; the returned context is the same singleton the run used, so tests
        // can inspect its results.
        services.GetRequiredService<InstallService>().Run();
        return services.GetRequiredService<InstallationContext>();
    }

    /// <summary>Starts the built installer with the command line in the start folder.</summary>
    public (int ExitCode, string Output, string Error) RunProgram(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Installer.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to the end, so a
        // full pipe cannot stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    public void Dispose()
    {
        // Undoes the constructor; the current directory leaves Root before Root is deleted
        // recursively.
        _payload.Cleanup();
        Directory.SetCurrentDirectory(_startDirectory);
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(Root, recursive: true);
    }
}
