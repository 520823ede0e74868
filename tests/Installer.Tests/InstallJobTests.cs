/*
 * Each test makes a Sandbox, runs the installer on it one or more times, and checks the result. It
 * looks at the installed files and packages, the collected log, the shortcut and the registration.
 * Run works in-process and can throw. RunProgram starts the program and returns its exit code,
 * standard output and standard error.
 */
using Xunit;

namespace Keysight.SmartInstaller.Tests;

/// <summary>
/// The jobs through InstallService and LinuxInstaller against the stand-ins for tap and pkexec.
/// </summary>
public class InstallJobTests
{
    [Fact]
    public void Install_PutsOpenTapPackagesFilesShortcutAndRegistration()
    {
        using var sandbox = new Sandbox();

        // Drivers is added to the default Editor, and the installed list also holds Core and
        // OpenTAP.
        sandbox.Run("--dest", sandbox.Destination, "-o", "Drivers");

        Assert.True(File.Exists(Path.Combine(sandbox.Destination, "tap")));
        Assert.Equal(["Core", "Drivers", "Editor", "OpenTAP"], sandbox.InstalledPackages());
        Assert.True(File.Exists(Path.Combine(sandbox.Destination, "Docs", "GettingStarted.txt")));
        Assert.Contains("Configured the sample test suite", sandbox.Log);
        Assert.Contains($"Path={sandbox.Destination}", File.ReadAllText(sandbox.Shortcut));
        Assert.Contains(sandbox.Destination, File.ReadAllText(sandbox.Registration));
    }

    [Fact]
    public void Update_RunsPrepareUpdateAndInstallsOverTheExistingFolder()
    {
        using var sandbox = new Sandbox();
        sandbox.Run("--dest", sandbox.Destination);
        var settings = Path.Combine(sandbox.Destination, "Settings.xml");
        File.WriteAllText(settings, "kept");
        // The log is cleared so that index 1 refers to the second run's messages only.
        sandbox.Log.Clear();

        // No --dest is given, so the second run must find the existing installation and install
        // over it while leaving Settings.xml in place.
        var context = sandbox.Run("-o", "Drivers");

        Assert.True(context.InstallConfiguration.IsUpdate);
        Assert.Equal("Preparing the update", sandbox.Log[1]);
        Assert.True(File.Exists(settings));
        Assert.Contains("Drivers", sandbox.InstalledPackages());
    }

    [Fact]
    public void CleanReinstall_RemovesTheOldFolderFirst()
    {
        using var sandbox = new Sandbox();
        sandbox.Run("--dest", sandbox.Destination, "-o", "Drivers");
        var settings = Path.Combine(sandbox.Destination, "Settings.xml");
        File.WriteAllText(settings, "removed");

        // Clean removes the old folder, so Settings.xml is gone. With Editor=false and no -o
        // Drivers, only Core and OpenTAP remain, and the registration is written again.
        sandbox.Run("--clean", "-o", "Editor=false");

        Assert.Contains("Preparing the removal", sandbox.Log);
        Assert.False(File.Exists(settings));
        Assert.Equal(["Core", "OpenTAP"], sandbox.InstalledPackages());
        Assert.True(File.Exists(sandbox.Registration));
    }

    [Fact]
    public void Uninstall_RemovesFolderShortcutAndRegistration()
    {
        using var sandbox = new Sandbox();
        sandbox.Run("--dest", sandbox.Destination);

        // An uninstall must prepare the removal and delete the folder, the shortcut and the
        // registration.
        sandbox.Run("--uninstall");

        Assert.Contains("Preparing the removal", sandbox.Log);
        Assert.False(Directory.Exists(sandbox.Destination));
        Assert.False(File.Exists(sandbox.Shortcut));
        Assert.False(File.Exists(sandbox.Registration));
    }

    [Fact]
    public void Uninstall_ThroughPkexecRemovesTheFolderWhoseNameHasASpace()
    {
        using var sandbox = new Sandbox();
        sandbox.Run("--dest", sandbox.Destination);
        // A folder in the way of NeedsRootToDelete's trial rename sends the removal through pkexec.
        Directory.CreateDirectory(sandbox.Destination + ".testdelete");

        sandbox.Run("--uninstall");

        Assert.False(Directory.Exists(sandbox.Destination));
    }

    [Fact]
    public void Quiet_InstallsWithoutWindowAndLogsToTheStartFolder()
    {
        using var sandbox = new Sandbox();

        // Quiet mode runs in its own process. Exactly one log-*.txt must appear in the sandbox
        // root, holding the per-package lines at Information level.
        var (exitCode, output, _) = sandbox.RunProgram("--quiet", "--dest", sandbox.Destination, "-o", "Drivers",
            "-o", "Editor=false", "--bitness", "x64", "--verbose", "--clean");

        Assert.Equal(0, exitCode);
        Assert.Contains("Installation completed", output);
        Assert.Equal(["Core", "Drivers", "OpenTAP"], sandbox.InstalledPackages());
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(sandbox.Root, "log-*.txt")));
        Assert.Contains("[Information] Install: Installed Drivers version 2.0.0", log);
    }

    [Fact]
    public void QuietFailure_EndsNonZeroWithTheErrorOnTheConsoleAndInTheLog()
    {
        using var sandbox = new Sandbox();
        // A file takes the place of the parent folder, so creating Suite beneath it fails.
        // Standard error must begin with the quiet installer's failure text.
        File.WriteAllText(sandbox.Destination, "a file where the folder should be");

        var (exitCode, _, error) = sandbox.RunProgram("--quiet", "--dest", Path.Combine(sandbox.Destination, "Suite"));

        Assert.NotEqual(0, exitCode);
        Assert.StartsWith("Failed to install: ", error);
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(sandbox.Root, "log-*.txt")));
        Assert.Contains("[Error] Install: Failed to install: ", log);
    }

    [Fact]
    public void FailingAction_StopsTheInstallUnlessFailureIsAllowed()
    {
        using var sandbox = new Sandbox();
        // The echo action becomes "exit 3", so the install throws before registration. Adding
        // AllowFailure then lets the same action fail with a logged notice while the install goes
        // on to register.
        sandbox.EditConfiguration("echo Configured the sample test suite", "exit 3");

        Assert.ThrowsAny<Exception>(() => sandbox.Run("--dest", sandbox.Destination));
        Assert.False(File.Exists(sandbox.Registration));

        sandbox.EditConfiguration("Arguments=\"-c &quot;exit 3", "AllowFailure=\"true\" Arguments=\"-c &quot;exit 3");
        sandbox.Run("--dest", sandbox.Destination);
        Assert.Contains("Failed to execute action, ignoring..", sandbox.Log);
        Assert.True(File.Exists(sandbox.Registration));
    }

    [Fact]
    public void Action_ThatClosesItsOutputBeforeItEndsIsReadToTheEnd()
    {
        using var sandbox = new Sandbox();
        // The action prints, closes its standard output and then sleeps. The printed text must
        // still reach the log. The XML escapes become ">&" when the configuration is read.
        sandbox.EditConfiguration("echo Configured the sample test suite", "printf '\\nConfigured'; exec &gt;&amp;-; sleep 1");

        sandbox.Run("--dest", sandbox.Destination);

        Assert.Contains("Configured", sandbox.Log);
    }

    [Fact]
    public void Images_ChoosePackagesByBitnessAndPrivilege()
    {
        using var sandbox = new Sandbox();
        // The payload carries OpenTAP for X64 only; the same stand-in serves for X86.
        Directory.CreateDirectory("opentap/X86");
        File.Copy("opentap/X64/opentap.TapPackage", "opentap/X86/opentap.TapPackage");

        // With x86, Editor32 takes the place of Editor. Drivers goes into the privileged image and
        // Core only into the non-privileged one, which is installed system wide.
        sandbox.Run("--dest", sandbox.Destination, "--bitness", "x86", "-o", "Drivers");

        Assert.Equal(["Core", "Drivers", "Editor32", "OpenTAP"], sandbox.InstalledPackages());
        Assert.DoesNotContain("Drivers", File.ReadAllText("non-privileged.TapImage"));
        Assert.Contains("<Package Name=\"Drivers\"", File.ReadAllText("privileged.TapImage"));
        Assert.DoesNotContain("Core", File.ReadAllText("privileged.TapImage"));
        Assert.Contains("Installing system wide packages", sandbox.Log);
    }

    [Fact]
    public void PrivilegedPackages_GoIntoADestinationWithADollarSign()
    {
        using var sandbox = new Sandbox();
        var destination = Path.Combine(sandbox.Root, "Lab$Tools");

        // The '$' in the destination must survive the privileged install, so the Drivers package
        // lands under that literal path.
        sandbox.Run("--dest", destination, "-o", "Drivers");

        Assert.True(File.Exists(Path.Combine(destination, "Packages", "Drivers", "package.xml")));
    }
}
