/*
 * Implements the Windows steps of installation on top of PlatformInstallerBase. It installs the
 * .NET 9 desktop runtime from a bundled or downloaded file, checks for a runtime update on Windows
 * versions below 6.2, and creates the destination folder with broad permissions. It also writes,
 * reads and removes one Add/Remove Programs entry under the Uninstall registry key, so the values
 * written at registration are the ones read back later as the existing installation. Uninstall
 * runs the installed tap.exe against an image file, can delete the folder with retries, and then
 * unregisters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Xml.Serialization;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;
using Microsoft.Win32;
using NuGet.Versioning;
using MsBox.Avalonia.Enums;

namespace Keysight.SmartInstaller.PlatformInstallers;

/// <summary>
/// Marked Windows-only because it relies on the registry, ACL and Windows process APIs.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsInstaller : PlatformInstallerBase
{
    /// <summary>
    /// These download addresses are used only when the matching bundled runtime installer is
    /// missing from the Files folder.
    /// </summary>
    const string OnlineDotnet9InstallerX86 = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/9.0.4/windowsdesktop-runtime-9.0.4-win-x86.exe";
    const string OnlineDotnet9InstallerX64 = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/9.0.4/windowsdesktop-runtime-9.0.4-win-x64.exe";

/// <summary>
/// True when the current process runs as 64-bit, since pointers are then eight bytes; a 32-bit
/// process on 64-bit Windows gives false.
/// </summary>
static bool Is64Bit => IntPtr.Size == 8;

    public override void InstallDotNet(InstallationContext context)
    {
        // The X86 option picks the x86 file, and every other option, including None, picks the x64
        // file.
        var installerFileName = context.InstallConfiguration.InstallationOption == InstallationOption.X86 ? "dotnet9-win-x86.exe" : "dotnet9-win-x64.exe";
        // A download is saved at this same path, so a later run finds it and skips the download.
        var installerFilePath = Path.Combine(Directory.GetCurrentDirectory(), "Files", installerFileName);

        if (!File.Exists(installerFilePath))
        {

            LogHeader("Downloading .NET...");
            using var webClient = new System.Net.WebClient();
            var url = context.InstallConfiguration.InstallationOption == InstallationOption.X86
                ? OnlineDotnet9InstallerX86
                : OnlineDotnet9InstallerX64;
            try
            {
                webClient.DownloadFile(url, installerFilePath);
            }
            catch (System.Net.WebException ex)
            {
                // Only this transport error gets one more attempt; any other WebException, or a
                // second failure of the same kind, propagates to the caller.
                string expectedError = "Received an unexpected EOF or 0 bytes from the transport stream.";
                if (ex.InnerException is IOException ioException && ioException.Message.Contains(expectedError))
                {
                    webClient.DownloadFile(url, installerFilePath);
                }
                else
                {
                    throw;
                }
            }
        }


        LogHeader("Installing .NET...");
        // Runs with /passive and /norestart. Any non-zero exit code is raised as
        // DotNetInstallException.
        var exitCode = ProcessHelpers.Exec(installerFilePath, "/passive /norestart", LogInfo, null, null, true);
        if (exitCode != 0)
            throw new DotNetInstallException($"Failed to install .NET, got exit code: {exitCode}");
    }

    /// <summary>
    /// Writes the uninstall entry that GetExistingInstallation reads later, then copies the running
    /// executable and the icon into the uninstall directory.
    /// </summary>
    public override void RegisterInstallation(InstallationContext context)
    {
        using Stream? stream = AssetsHelper.GetStream("SetupIcon.ico");
        // The embedded icon is extracted to the temp folder here and copied beside uninstall.exe
        // only after the uninstall directory is created below.
        var tempPath = Path.Combine(Path.GetTempPath(), "SetupIcon.ico");
        using (var outputStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
        {
            stream.CopyTo(outputStream);
        }

        using RegistryKey? key = Registry.LocalMachine.CreateSubKey(GetUninstallKey(context));

        // CreateSubKey opens the key if it already exists, so reinstalling overwrites the same
        // entry's values; a null key aborts registration.
        if (key is null)
            throw new Exception("Failed to register application in Add/Remove Programs.");
        var dirPath = GetUninstallDirectory(context);
        var uninstallPath = Path.Combine(dirPath, "uninstall.exe");
        var iconPath = Path.Combine(Path.GetDirectoryName(uninstallPath)!, "SetupIcon.ico");

        key.SetValue("DisplayName", context.Installer.Name);
        // Both uninstall commands run the copied executable with --uninstall, and the path is
        // quoted so spaces in it survive.
        key.SetValue("UninstallString", '"' + uninstallPath + '"' + " --uninstall");
        key.SetValue("QuietUninstallString", '"' + uninstallPath + '"' + " --uninstall");
        // Forward slashes become backslashes; on a later run, GetExistingInstallation reads this
        // value back as the update destination.
        key.SetValue("InstallLocation", (context.InstallConfiguration.Destination.Replace("/", "\\") ?? ""));
        key.SetValue("Inno Setup CodeFile: InstallDir", (context.InstallConfiguration.Destination.Replace("/", "\\") ?? ""));
        key.SetValue("InstallDate", DateTime.Today.ToString("yyyyMMdd"));
        key.SetValue("DisplayIcon", iconPath);
        key.SetValue("Publisher", context.Installer.Publisher);
        key.SetValue("HelpLink", context.Installer.URL);
        // Both values are stored as DWORD 1, which hides the modify and repair actions for this
        // entry in Add/Remove Programs.
        key.SetValue("NoModify", 1);
        key.SetValue("NoRepair", 1);
        // Stored as the enum name, for example X86, which TryGetExistingInstallationFromView
        // parses back case-insensitively into Bitness.
        key.SetValue("Bitness", context.InstallConfiguration.InstallationOption.ToString());
        try
        {
            // Let's see if we can find the actual version of OpenTAP via a package.xml file.
            var installedOpenTapPackage = Package.FromXml(Path.Combine(context.InstallConfiguration.Destination, "Packages/OpenTAP/package.xml"));
            if (installedOpenTapPackage is not null)
            {
                // For example, 9.24.1 gives DisplayVersion '9.24.1', VersionMajor 9 and
                // VersionMinor 24.
                if (SemanticVersion.TryParse(installedOpenTapPackage.Version, out SemanticVersion? result))
                {
                    key.SetValue("DisplayVersion", result!.ToString());
                    key.SetValue("VersionMajor", result.Major);
                    key.SetValue("VersionMinor", result.Minor);
                }
            }
        }
        catch
        {
            // Something went wrong so we won't be including the version information.
        }

        // Write EstimatedSize (in KB)
        try
        {
            // Sums the sizes of all files under the destination and stores the total in whole
            // kilobytes, so 5,000,000 bytes gives 4882. Any failure, such as an unreadable folder,
            // leaves EstimatedSize unset.
            long totalBytes = 0;
            var dirInfo = new DirectoryInfo(context.InstallConfiguration.Destination);
            foreach (var file in dirInfo.GetFiles("*", SearchOption.AllDirectories))
                totalBytes += file.Length;
            key.SetValue("EstimatedSize", totalBytes / 1024, RegistryValueKind.DWord); // KB
        }
        catch { }

        // Once the directory exists, the running executable (Environment.ProcessPath) is copied in
        // as uninstall.exe. The registered uninstall command therefore reruns this same program
        // with --uninstall.
        if (!Directory.Exists(dirPath))
        {
            Directory.CreateDirectory(dirPath);
        }

        // Copy the current executable to the installation directory
        File.Copy(Environment.ProcessPath!, uninstallPath, overwrite: true);
        File.Copy(tempPath, iconPath, overwrite: true);
    }

    /// <summary>
    /// Joins the common application data folder with the installer ID and turns any forward slashes
    /// into backslashes.
    /// </summary>
    static string GetUninstallDirectory(InstallationContext context) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), context.Installer.ID).Replace("/", "\\");

    /// <summary>
    /// The key is removed from both hives and both registry views, so the entry is cleared wherever
    /// GetExistingInstallation could have found it.
    /// </summary>
    public override void UnregisterInstallation(InstallationContext context)
    {
        var keyPath = GetUninstallKey(context);

        DeleteRegistryKeyTree(RegistryHive.CurrentUser, keyPath);
        DeleteRegistryKeyTree(RegistryHive.LocalMachine, keyPath);
    }

    static void DeleteRegistryKeyTree(RegistryHive hive, string subKeyPath)
    {
        // throwOnMissingSubKey false makes an absent key a no-op, and any other failure in a view,
        // such as denied access, is swallowed as well.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                baseKey.DeleteSubKeyTree(subKeyPath, throwOnMissingSubKey: false);
            }
            catch
            {
                // View not available — ignore
            }
        }
    }

    /// <summary>
    /// Before the shared base install runs, Windows versions below 6.2 must have the runtime
    /// hotfix, and a newly created destination must accept the permission change; either failure
    /// aborts with InstallerException.
    /// </summary>
    public override void Install(InstallationContext context)
    {
        const string osName       = "Windows";
        const string kbName       = "Windows KB2999226";
        const string dialogTitle  = "Missing Update for Universal C Runtime.";

        // Environment.OSVersion gives the version the process sees, and only versions below 6.2
        // reach the hotfix check.
        if (Environment.OSVersion.Version < new Version(6, 2))
        {
            if (!IsKbInstalled("kb2999226"))
            {
                LogError($"{kbName} Update for Universal C Runtime is not installed. This could cause issues running OpenTAP.");
                LogInfo($"Try installing {kbName} Chain Update.");  
                LogInfo("x64:");
                LogInfo("https://download.microsoft.com/download/1/1/5/11565A9A-EA09-4F0A-A57E-520D5D138140/Windows6.1-KB2999226-x64.msu");
                LogInfo("x86:");
                LogInfo("https://download.microsoft.com/download/4/F/E/4FE73868-5EDD-4B47-8B33-CE1BB7B2B16A/Windows6.1-KB2999226-x86.msu");
                // In quiet mode no dialog is shown. Otherwise, answering Yes downloads the update
                // next to the installer path, choosing the package by the operating system's
                // bitness rather than the chosen install option. Either way the method then
                // throws, so the user has to install the update and rerun the installer.
                if (!context.InstallConfiguration.Quiet)
                {
                    if (DialogHelper.CreateDialog(
                            dialogTitle,
                            $"{kbName} Update for Universal C Runtime is not installed. This could cause issues running OpenTAP.\n" +
                            $"Do you want to download this update?",
                            ButtonEnum.YesNo).GetAwaiter().GetResult() == ButtonResult.Yes)
                    {
                        var file = Path.Combine(
                            Path.GetDirectoryName(context.InstallConfiguration.InstallerPath)!,
                            "KB2999226.msu");
                        LogInfo($"Downloading {kbName} Chain Update to '{file}'.");
                        using var webClient = new System.Net.WebClient();
                        webClient.DownloadFile(
                            Environment.Is64BitOperatingSystem
                                ? "https://download.microsoft.com/download/1/1/5/11565A9A-EA09-4F0A-A57E-520D5D138140/Windows6.1-KB2999226-x64.msu"
                                : "https://download.microsoft.com/download/4/F/E/4FE73868-5EDD-4B47-8B33-CE1BB7B2B16A/Windows6.1-KB2999226-x86.msu",
                            file
                        );
                    }
                }
                throw new InstallerException(
                    $"Please install the {osName} Patch and try running this installer again."
                );
            }
        }

        // Permissions are set only on a folder this run creates; an existing destination keeps its
        // current access rules.
        if (!Directory.Exists(context.InstallConfiguration.Destination))
        {
            LogHeader($"Creating destination directory: '{context.InstallConfiguration.Destination}'");
            Directory.CreateDirectory(context.InstallConfiguration.Destination);

            if (!SetDirectoryPermission(context.InstallConfiguration.Destination))
                throw new InstallerException("Could not set the right permission for installation");
        }

        // The shared install runs only after the hotfix check and the folder setup have passed.
        base.Install(context);
    }


    /// <summary>
    /// Current-user entries take priority, and the local-machine hive is read only when nothing
    /// usable is found there.
    /// </summary>
    public override ExistingInstallation? GetExistingInstallation(InstallationContext context) =>
        GetExistingInstallation(context, "HKEY_CURRENT_USER") ??
        GetExistingInstallation(context, "HKEY_LOCAL_MACHINE");

    static ExistingInstallation? GetExistingInstallation(InstallationContext context, string rootRegistryKey)
    {
        string uninstallKey = GetUninstallKey(context);
        // Only the two hive names used by the public overload are mapped; any other string throws.
        RegistryHive hive = rootRegistryKey switch
        {
            "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            _ => throw new ArgumentException("Unsupported root registry key")
        };

        // Within one hive the 64-bit view is searched before the 32-bit view, and the first usable
        // entry wins.
        ExistingInstallation? install = TryGetExistingInstallationFromView(
            hive, RegistryView.Registry64, uninstallKey, context);
        if (install != null)
            return install;
        
        return TryGetExistingInstallationFromView(
            hive, RegistryView.Registry32, uninstallKey, context);
    }

    static ExistingInstallation? TryGetExistingInstallationFromView(
        RegistryHive hive, RegistryView view, string subKey,
        InstallationContext context)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
        using RegistryKey? key = baseKey.OpenSubKey(subKey);

        if (key is null)
        {
            return null;
        }

        string? uninstallString = key.GetValue("UninstallString") as string;
        string? installLocation = key.GetValue("InstallLocation") as string;
        string? displayVersion = key.GetValue("DisplayVersion") as string;
        string? bitnessString = key.GetValue("Bitness") as string;
        
        // An entry that lacks either the uninstall command or the install location is treated as
        // no installation.
        if (string.IsNullOrWhiteSpace(uninstallString) || string.IsNullOrWhiteSpace(installLocation))
        {
            return null;
        }
        // Version is null when DisplayVersion was never written. Architecture mirrors the
        // currently configured option, not a stored value. A missing or unparsable Bitness becomes
        // None, which leads SetDefaultConfiguration to a clean install unless the configured
        // option is also None.
        return new ExistingInstallation()
        {
            Version = displayVersion,
            Location = installLocation,
            Bitness = Enum.TryParse(bitnessString, true, out InstallationOption bitness) ? bitness : InstallationOption.None,
            Architecture = context.InstallConfiguration.InstallationOption.ToString(),
            UninstallString = uninstallString!
        };
    }

    /// <summary>
    /// The executable name UninstallAllPackages joins onto the existing installation's folder.
    /// </summary>
    protected override string TapExecutableFileName => "tap.exe";

    /// <summary>
    /// Looks for dotnet.exe under Program Files and returns true when either the runtime list or
    /// the SDK list prints a line containing '9.', such as 'Microsoft.WindowsDesktop.App 9.0.4
    /// [...]'.
    /// </summary>
    public override bool IsDotNetInstalled(InstallationContext context)
    {
        bool installed = false;

        // this works even with dotnet x86 on x64
        string programFilesDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        // the other thing people might do is run x86 installer, install to x86 program files even tho their machine is x64. So check for that
        if (context.InstallConfiguration.InstallationOption == InstallationOption.X86 && Is64Bit)
        {
            // A 64-bit process asked for an X86 install looks in the x86 folder instead, so
            // C:\Program Files becomes C:\Program Files (x86).
            programFilesDirectory = programFilesDirectory.Replace("Program Files", "Program Files (x86)");
        }

        // Construct the full path to dotnet.exe
        string dotnetPath = Path.Combine(programFilesDirectory, @"dotnet\dotnet.exe");

        // Check if the dotnet executable exists
        if (!File.Exists(dotnetPath))
        {
            return false;
        }

        // The callback runs once per output line and only ever sets the flag to true, so a single
        // matching line from either command is enough.
        ProcessHelpers.Exec(
                dotnetPath,
                "--list-runtimes",
                (str) =>
                {
                    if (str.Contains("9."))
                    {
                        installed = true;
                    }
                },
                null,
                null,
                true);
        
        
        ProcessHelpers.Exec(
            dotnetPath,
            "--list-sdks",
            (str) =>
            {
                if (str.Contains("9."))
                {
                    installed = true;
                }
            },
            null,
            null,
            true);
        
        return installed;
    }

    /// <summary>
    /// Without a recorded location, only the registry entry is removed. Otherwise packages are
    /// removed first and the folder is deleted only when Clean is set. Failures in those two steps
    /// are logged as warnings so that unregistration still runs.
    /// </summary>
    public override void Uninstall(InstallationContext context)
    {
        string? existingInstallationLocation = context.InstallConfiguration.ExistingInstallation?.Location;
        int result = 0;

        if (existingInstallationLocation == null)
        {
            UnregisterInstallation(context);
            return;
        }

        try
        {
            result = UninstallAllPackages(context);
        }
        catch (Exception ex)
        {
            LogWarning($"Uninstalling all packages failed with exit code {result} : {context.InstallConfiguration.ExistingInstallation?.Location}");
            LogInfo(ex.Message);
            LogInfo("Continuing installation.");
        }

        if (context.InstallConfiguration.Clean)
        {
            try
            {
                // Delete folder entirely
                DeletePathWithRetry(existingInstallationLocation);
            }
            catch (Exception ex)
            {
                LogWarning($"Failed to completely remove existing installation directory: {context.InstallConfiguration.ExistingInstallation?.Location}");
                LogInfo(ex.Message);
                LogInfo("Continuing installation.");
            }
        }

        UnregisterInstallation(context);
    }

    /// <summary>
    /// Writes the Image from GetEmptyImage to image.TapImage and runs the existing tap.exe with
    /// 'image install' on it, non-interactively, inside the installation folder, returning its exit
    /// code. A missing folder returns 0 without running anything, and any exception is wrapped in
    /// InstallerException.
    /// </summary>
    int UninstallAllPackages(InstallationContext context)
    {
        try
        {
            Image image = GetEmptyImage(context);
            // The relative name puts the file in the working directory, which is where imageFile
            // below points.
            using (FileStream stream = File.Open("image.TapImage", FileMode.Create))
            {
                XmlSerializer serializer = new(typeof(Image));
                serializer.Serialize(stream, image);
            }

            var existingTapPath = Path.Combine(context.InstallConfiguration.ExistingInstallation?.Location!, TapExecutableFileName);
            var imageFile = Path.Combine(Directory.GetCurrentDirectory(), "image.TapImage");

            string targetLocation = context.InstallConfiguration.ExistingInstallation?.Location!;
            if (!Directory.Exists(targetLocation))
            {
                return 0;
            }
            return ProcessHelpers.Exec(
                                existingTapPath,
                                $"image install \"{imageFile}\" --non-interactive",
                                LogInfo,
                                LogError,
                                targetLocation,
                                true);

        }
        catch (Exception ex)
        {
            throw new InstallerException($"Failed removing all packages: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Returns only the Program Files root; SetDefaultConfiguration joins a relative
    /// DefaultInstallDir onto it.
    /// </summary>
    public override string GetDefaultInstallationPath(InstallationContext context)
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    }

    /// <summary>
    /// Runs the wmic hotfix query and compares each trimmed output line to the id, ignoring case,
    /// so 'KB2999226   ' matches 'kb2999226'. Returns false when no line matches.
    /// </summary>
    private static bool IsKbInstalled(string kb)
    {
        bool isInstalled = false;

        ProcessHelpers.Exec(
            "wmic",
            "qfe get Hotfixid",
            (str) =>
            {
                if (String.Compare(str.Trim(), kb, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    isInstalled = true;
                }

            },
            null,
            null,
            true);
        return isInstalled;
    }

    /// <summary>
    /// Attempts to delete the specified path multiple times to close any existing open sessions/handles to the given existing installation location.
    /// </summary>
    /// <param name="path">Folder path</param>
    /// <exception cref="InstallerException"></exception>
    private static void DeletePathWithRetry(string path)
    {
        // Makes up to ten attempts with one-second waits between them, and a blank or already
        // missing path counts as success. On the last attempt the catch filter no longer matches,
        // so that failure propagates as the original exception from Directory.Delete.
        int attempts = 0;
        const int MAX_ATTEMPTS = 10;
        while (attempts < MAX_ATTEMPTS)
        {
            try
            {
                if(!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
                break;
            }
            catch (Exception) when (attempts < MAX_ATTEMPTS - 1)
            {
                Thread.Sleep(1000);
                attempts++;
                continue;
            }
        }
        if(attempts == MAX_ATTEMPTS)
        {
            throw new InstallerException("Failed to delete path: " + path);
        }
    }

    /// <summary>
    /// Builds Uninstall\{ID}_is1, so ID 'ABC' gives ...\Uninstall\{ABC}_is1. Register, lookup and
    /// unregister all use this path, so they act on one entry.
    /// </summary>
    private static string GetUninstallKey(InstallationContext context) =>
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + '{'+ $"{context.Installer.ID}" + '}'+ "_is1";

    /// <summary>
    /// Retries once, after a PowerShell read-and-write of the ACL, and only when the error reports
    /// a non-canonical ACL; any other exception propagates.
    /// </summary>
    static bool SetDirectoryPermission(string dir)
    {
        try
        {
            return SetDirectoryPermissionCore(dir);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("not in canonical form"))
        {
            // CanonicalAcl is broken (bad GUIDs or non-inherited permissions).
            // Touch the ACL via PowerShell to force backup semantics to rewrite it,
            // then retry. See: https://stackoverflow.com/a/47533943
            FixCanonicalAclWithPowerShell(dir);
            return SetDirectoryPermissionCore(dir);
        }
    }

    static bool SetDirectoryPermissionCore(string dir)
    {
        var dInfo       = new DirectoryInfo(dir);
        var directorySecurity = dInfo.GetAccessControl();
        // The world SID (Everyone) is given full control, first on the folder itself and then,
        // through an inherit-only rule, on all child files and folders.
        var sid         = new System.Security.Principal.SecurityIdentifier(
                              System.Security.Principal.WellKnownSidType.WorldSid, null);

        var rule = new System.Security.AccessControl.FileSystemAccessRule(
            sid,
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.None,
            System.Security.AccessControl.PropagationFlags.NoPropagateInherit,
            System.Security.AccessControl.AccessControlType.Allow);

        // Set replaces Everyone's existing rules on the folder with this one, and a false result
        // aborts before anything is written.
        directorySecurity.ModifyAccessRule(
            System.Security.AccessControl.AccessControlModification.Set, rule, out bool result);
        if (!result) return false;

        rule = new System.Security.AccessControl.FileSystemAccessRule(
            sid,
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ObjectInherit |
            System.Security.AccessControl.InheritanceFlags.ContainerInherit,
            System.Security.AccessControl.PropagationFlags.InheritOnly,
            System.Security.AccessControl.AccessControlType.Allow);

        // Add keeps the folder-only rule and adds the inherited one for children; nothing reaches
        // disk until SetAccessControl.
        directorySecurity.ModifyAccessRule(
            System.Security.AccessControl.AccessControlModification.Add, rule, out result);
        if (!result) return false;

        dInfo.SetAccessControl(directorySecurity);
        return true;
    }

    static void FixCanonicalAclWithPowerShell(string dir)
    {
        // Single quotes are doubled so the path stays inside PowerShell single-quoted strings, for
        // example C:\it's becomes C:\it''s.
        var quotedDir = dir.Replace("'", "''");
        var psi = new ProcessStartInfo
        {
            FileName = "powershell",
            // Get-Acl reads the ACL, Set-Acl writes it back — this round-trip fixes CanonicalAcl
            Arguments = $"-NoProfile -Command \"$acl = Get-Acl '{quotedDir}'; Set-Acl '{quotedDir}' $acl\"",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Waits until PowerShell exits without checking its exit code; the retry in
        // SetDirectoryPermission surfaces any failure that remains.
        using var process = Process.Start(psi);
        process?.WaitForExit();
    }
}
