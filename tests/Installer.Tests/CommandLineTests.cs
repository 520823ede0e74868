/*
 * Tests ArgumentsParser directly, then the program's start and configuration loading through the
 * Sandbox helper. RunProgram checks exit codes and console text, and Services resolves the
 * InstallationContext built for a command line.
 */
using Keysight.SmartInstaller.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Keysight.SmartInstaller.Tests;

public class CommandLineTests
{
    private static ArgumentsParser Parser()
    {
        var parser = new ArgumentsParser();
        // dest and option take an argument and quiet is a flag; verbose is left out so an absent
        // name can be checked.
        parser.AllOptions.Add("dest", 'd', true, "");
        parser.AllOptions.Add("option", 'o', true, "");
        parser.AllOptions.Add("quiet", 'q', false, "");
        return parser;
    }

    [Fact]
    public void Parse_TakesLongAndShortNamesWithTheirValues()
    {
        var arguments = Parser().Parse(["--dest", "/opt/suite", "-o", "A", "-q", "--option", "B=false"]);

        Assert.Equal("/opt/suite", arguments["dest"].Value);
        // "-o A" and "--option B=false" collect into one Argument in order, and "B=false" stays
        // one value without being split.
        Assert.Equal(["A", "B=false"], arguments.GetOrDefault("option")!.Values);
        Assert.True(arguments.Contains("quiet"));
        Assert.Null(arguments.GetOrDefault("verbose"));
        Assert.Empty(arguments.UnnamedArguments);
        Assert.Empty(arguments.MissingArguments);
    }

    [Fact]
    public void Parse_ReportsUnknownWordsAndMissingArguments()
    {
        // Trace: "--bogus", "-x" and "stray" match nothing and become unnamed. "-q" is stored.
        // "--dest" is the last word, so it lands in MissingArguments and is never stored.
        var arguments = Parser().Parse(["--bogus", "-x", "stray", "-q", "--dest"]);

        Assert.Equal(["--bogus", "-x", "stray"], arguments.UnnamedArguments);
        Assert.Equal(["dest"], arguments.MissingArguments);
        Assert.False(arguments.Contains("dest"));
    }

    [Fact]
    public void Start_RefusesABadCommandLineWithItsMessage()
    {
        using var sandbox = new Sandbox();

        var unknown = sandbox.RunProgram("--bogus");
        var missing = sandbox.RunProgram("--quiet", "--dest");

        Assert.NotEqual(0, unknown.ExitCode);
        Assert.Equal("Unknown arguments: --bogus", unknown.Error.Trim());
        Assert.NotEqual(0, missing.ExitCode);
        Assert.Equal("Missing arguments: dest", missing.Error.Trim());

        // An unparseable bitness value must end the program with exactly 1 and an error that
        // quotes the value.
        var bitness = sandbox.RunProgram("--quiet", "--bitness", "x63");
        Assert.Equal(1, bitness.ExitCode);
        Assert.Equal("'bitness' argument could not be parsed: x63", bitness.Error.Trim());
    }

    [Fact]
    public void Load_SelectsTheDefaultOptionsOfTheConfiguration()
    {
        using var sandbox = new Sandbox();

        var configuration = sandbox.Services().GetRequiredService<InstallationContext>().InstallConfiguration;

        // With an empty command line, Editor is the only default option, the destination is under
        // the home folder's .local/share, and bitness is X64.
        Assert.Equal(["Editor"], configuration.Options.Where(o => o.IsDefault).Select(o => o.Name));
        Assert.Equal(Path.Combine(sandbox.Home, ".local/share", "SampleTestSuite"), configuration.Destination);
        Assert.Equal(InstallationOption.X64, configuration.InstallationOption);
        Assert.False(configuration.Quiet || configuration.Clean || configuration.Verbose || configuration.IsUninstall);
    }

    [Fact]
    public void Load_AppliesTheCommandLineToTheConfiguration()
    {
        using var sandbox = new Sandbox();

        // Trace: "-o Drivers" and "Examples=true" select, and "Editor=false" deselects the
        // default, so Drivers and Examples remain. Order sorts them before comparing.
        var configuration = sandbox.Services("--quiet", "--dest", "/opt/suite", "-o", "Drivers", "-o", "Examples=true",
            "-o", "Editor=false", "--bitness", "x86", "--verbose", "--clean").GetRequiredService<InstallationContext>().InstallConfiguration;

        Assert.Equal(["Drivers", "Examples"], configuration.Options.Where(o => o.IsDefault).Select(o => o.Name).Order());
        Assert.Equal("/opt/suite", configuration.Destination);
        Assert.Equal(InstallationOption.X86, configuration.InstallationOption);
        Assert.True(configuration.Quiet && configuration.Verbose && configuration.Clean);

        // An option that is selected by default and named again is selected once.
        Assert.Single(sandbox.Services("-o", "Editor").GetRequiredService<InstallationContext>().InstallConfiguration.Options);
    }

    [Fact]
    public void Load_FindsTheExistingInstallation()
    {
        using var sandbox = new Sandbox();
        // The first run installs and registers, so loading again sees the registration: it is an
        // update, not clean, and keeps that destination.
        sandbox.Run("--dest", sandbox.Destination);

        var context = sandbox.Services().GetRequiredService<InstallationContext>();

        Assert.True(context.InstallConfiguration.IsUpdate);
        Assert.False(context.InstallConfiguration.Clean);
        Assert.Equal(sandbox.Destination, context.InstallConfiguration.Destination);

        // An installation of another bitness is replaced: the install is clean and goes to the default folder.
        File.WriteAllText(sandbox.Registration, File.ReadAllText(sandbox.Registration).Replace("\"Bitness\":1", "\"Bitness\":2"));
        context = sandbox.Services().GetRequiredService<InstallationContext>();

        // Rewriting Bitness in the registration from 1 to 2 must flag a bitness difference.
        Assert.True(context.BitnessDifference);
        Assert.True(context.InstallConfiguration.Clean);
        Assert.NotEqual(sandbox.Destination, context.InstallConfiguration.Destination);
    }
}
