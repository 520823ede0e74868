/*
 * Installs, registers and removes an application for the current user on Linux. Install creates
 * the destination, resolves a dotnet binary, runs the base install, and then writes a .desktop
 * launcher per shortcut that starts the executable through that dotnet. A JSON registration file
 * under the default path records the installation; GetExistingInstallation reads it back, and
 * UnregisterInstallation deletes it. Privileged work goes through pkexec, using a generated script
 * that afterwards gives the installation folder back to the invoking user, whose IDs and shell
 * come from getent. FindDotnet also prepends the folder it finds to this process's PATH, so
 * processes started later inherit it.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;
using Keysight.SmartInstaller.Services;
using Environment = System.Environment;
using File = System.IO.File;


namespace Keysight.SmartInstaller.PlatformInstallers;

/// <summary>
/// Limited to Linux by the platform attribute; the two constants below match the octal permissions
/// 644 (owner read/write, everyone else read) and 755 (owner full access, everyone else read and
/// execute).
/// </summary>
[SupportedOSPlatform("linux")]
public class LinuxInstaller : PlatformInstallerBase
{
#pragma warning disable OSV1004
    // file mode:	   Owner 	Group	  Other
    private const UnixFileMode
        Perm644 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;

    /// <summary>
    /// Perm755 is applied to created folders, the generated pkexec script and the tap executable;
    /// Perm644 is applied to the registration file.
    /// </summary>
    private const UnixFileMode
        Perm755 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead |
                  UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;
#pragma warning restore OSV1004

    public override string GetDefaultInstallationPath(InstallationContext context)
    {
        // Ignores the context, so the result is always $HOME/.local/share, e.g.
        // /home/user/.local/share; the registration folder is built under this same path no matter
        // which destination the user chose.
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/.local/share";
    }

    public override void Install(InstallationContext context)
    {
        if (!Directory.Exists(context.InstallConfiguration.Destination))
        {
            LogHeader($"Creating destination directory: '{context.InstallConfiguration.Destination}'");
            // Created with 755 so other users can enter and read the installation.
            Directory.CreateDirectory(context.InstallConfiguration.Destination, Perm755);
        }

        // Get or guess the full path to dotnet
        if (!FindDotnet(context, out var dotnetPath))
        {
            // A bare name leaves the lookup to PATH when the launcher runs.
            dotnetPath = "dotnet";
        }

        // Runs after FindDotnet, so any folder it added to PATH is already visible to processes
        // the base install starts.
        base.Install(context);
        if (context.Installer.StartMenuShortcuts.Any())
        {
            LogHeader("Creating .desktop entries");

            foreach (var startMenuShortcut in context.Installer.StartMenuShortcuts)
            {
                // Stays empty when the shortcut has no icon, which writes an empty Icon= line.
                var icon = "";
                if (!string.IsNullOrWhiteSpace(startMenuShortcut.Icon))
                {
                    // Copy the icon to a known folder, $PREFIX/Icons/...
                    var desIcoPath = Path.Combine(context.InstallConfiguration.Destination, "Icons", startMenuShortcut.Icon);
                    // The source icon is resolved against the current working directory, so the
                    // installer must run from the folder that holds Files/Icons.
                    var srcIcoPath = Path.Combine(Directory.GetCurrentDirectory(), "Files", "Icons", startMenuShortcut.Icon);

                    var iconFolderPath = Path.GetDirectoryName(desIcoPath);
                    if (!Directory.Exists(iconFolderPath))
                        Directory.CreateDirectory(iconFolderPath!);

                    // Overwriting lets a reinstall replace an icon left by an earlier run.
                    File.Copy(srcIcoPath, desIcoPath, overwrite: true);
                    icon = desIcoPath;
                }

                var executablePath = Path.Combine(context.InstallConfiguration.Destination, startMenuShortcut.Executable);

                string version;
                try
                {
                    var fileInfo = FileVersionInfo.GetVersionInfo(executablePath);
                    version = $"{fileInfo.FileMajorPart}.{fileInfo.FileMinorPart}.{fileInfo.FileBuildPart}";
                }
                catch (Exception)
                {
                    // Any failure to read the version, such as a missing file, falls back to this
                    // fixed value instead of aborting the install.
                    version = "1.0.0";
                }

                // Can't use shell linking, gotta thread that one in
                var desktopFile = $"""
                                   [Desktop Entry]
                                   Icon={icon}
                                   Exec="{dotnetPath}" "{executablePath}"
                                   Name={startMenuShortcut.DisplayName}
                                   Path={context.InstallConfiguration.Destination}
                                   Version={version}
                                   Type=Application
                                   Categories=Development
                                   StartupWMClass={startMenuShortcut.Identifier}
                                   Terminal=false
                                   """;

                // The entry launches the executable through dotnet with both paths quoted, and
                // StartupWMClass uses the shortcut identifier. The file name depends only on that
                // identifier, so Uninstall can find it again; the applications folder is created
                // first in case it does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(GetShortcutInstallPath(startMenuShortcut))!);
                File.WriteAllText(GetShortcutInstallPath(startMenuShortcut), desktopFile);
            }
        }
    }

    public override ExistingInstallation? GetExistingInstallation(InstallationContext context)
    {
        // The registration path does not depend on the destination, so it can be found before the
        // destination is known.
        var regFilePath = GetInstallRegistrationFile(context);
        if (File.Exists(regFilePath))
            return JsonSerializer.Deserialize<ExistingInstallation>(File.ReadAllText(regFilePath));
        // No registration file means no prior installation; Deserialize itself may also yield
        // null.
        return null;
    }

    protected override int StartProcess(string executable, List<string> arguments,
        bool runPrivileged, string targetDir)
    {
        // Unprivileged runs skip the script and go straight to the base implementation.
        if (!runPrivileged)
            return base.StartProcess(executable, arguments, runPrivileged, targetDir);

        var executableDir = Path.GetDirectoryName(executable);
        // The IDs belong to the user running the installer. The script runs as root, so the final
        // chown gives everything under the executable's folder back to that user.
        var userInfo = GetUserInfo(Environment.UserName);
        if (userInfo is null) throw new Exception("Failed to lookup user");

        // Need to know the user and group ID to restore ownership of any files written.
        var data = $"""
                    #!/bin/sh
                    echo "Installing system wide packages"
                    export PATH={ShellQuote(Environment.GetEnvironmentVariable("PATH") ?? "")}
                    {ShellQuote(executable)} "$@"
                    echo "Correcting permissions in installation folder"
                    chown -R {userInfo.UserId}:{userInfo.GroupId} {ShellQuote(executableDir ?? "")}
                    """;

        // Use pkexec to promote to root
        var tmpFilePath = Path.Combine(Environment.CurrentDirectory, "install-packages.sh");
        // The script goes to a fixed name in the current directory and replaces the one from any
        // earlier call; the 755 mode makes it executable so pkexec can run it.
        File.WriteAllText(tmpFilePath, data);
        File.SetUnixFileMode(tmpFilePath, Perm755);

        // The caller's PATH is written into the script so the tool finds the same programs when
        // run as root, and the remaining arguments reach it through "$@".
        return base.StartProcess("pkexec", [$"\"{tmpFilePath}\"", ..arguments], runPrivileged, targetDir);
    }

    // Wraps a value in single quotes so the shell passes it on as one literal word.
    private static string ShellQuote(string value)
    {
        // For it's the result is 'it'"'"'s': each embedded quote closes the quoted run, adds a
        // double-quoted single quote, and reopens the run.
        return "'" + value.Replace("'", "'\"'\"'") + "'";
    }

    // On Linux the executable file name is just 'tap' whereas on Windows it is 'tap.exe'
    protected override string TapExecutableFileName => "tap";

    private string GetInstallRegistrationFile(InstallationContext context)
    {
        // For installer ID "app" this gives $HOME/.local/share/Keysight/app, a file with no
        // extension.
        return Path.Combine(GetDefaultInstallationPath(context), "Keysight", context.Installer.ID);
    }

    public override void InstallDotNet(InstallationContext context)
    {
        LogInfo("Downloading .NET install script...");

        try
        {
            var httpClient = new HttpClient();
            var installScript = httpClient.GetStringAsync("https://dot.net/v1/dotnet-install.sh").GetAwaiter().GetResult();
            // Saved relative to the current directory, which the bash call below depends on.
            File.WriteAllText("dotnet-install.sh", installScript);
        }
        catch (Exception)
        {
            // Any download or write failure becomes a user-facing InstallerException telling the
            // user to install .NET by hand.
            throw new InstallerException(
                "Failed to download .NET install script. Please manually install .NET and try again.");
        }

        // Script output goes to debug logging, and any nonzero exit aborts with an exception
        // before the rc file is touched.
        if (ProcessHelpers.Exec("bash", "\"dotnet-install.sh\" --runtime dotnet --version 9.0.4",
                LogDebug, null, null, true) != 0)
        {
            throw new Exception("Could not install .NET");
        }

        // Makes the new runtime under $HOME/.dotnet reachable in future shells.
        PatchRcFile();
    }

    // Retrieve or guess the dotnet path
    private bool FindDotnet(InstallationContext context, out string? path)
    {
        // Fixed locations are searched first, in this order, followed by every PATH entry; the
        // first dotnet that reports a recent enough runtime wins.
        var possibleFolders = new List<string>
        {
            Path.Combine("/", "bin"),
            Path.Combine("/", "sbin"),
            Path.Combine("/", "usr", "bin"),
            Path.Combine("/", "usr", "sbin"),
            Path.Combine("/", "usr", "local", "bin"),
            Path.Combine("/", "usr", "local", "sbin"),
            Path.Combine("/", "usr", "local", "share", "dotnet"),
            Path.Combine("/", "usr", "local", "share", "dotnet", "x64"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet")
        };
        // Empty entries, as produced by "::" or a trailing colon, are discarded.
        var pathFolders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries);
        possibleFolders.AddRange(pathFolders);

        foreach (var folder in possibleFolders)
        {
            var dotnet = Path.Combine(folder, "dotnet");
            // Only folders that actually contain a dotnet file are probed.
            if ((folder == "" || File.Exists(dotnet)))
            {
                try
                {
                    bool found = false;      
                    // The callback checks the output it receives. A line such as
                    // "Microsoft.NETCore.App 9.0.4 [/usr/share/dotnet/shared/...]" yields major 9,
                    // which meets the minimum of 9; older runtimes leave found false, and the
                    // search moves on.
                    ProcessHelpers.Exec(dotnet, "--list-runtimes", output =>
                    {
                        var dotnetVersionRegex = new Regex(@".*Microsoft.NETCore.App (?<Major>\d+).*",
                            RegexOptions.Compiled);
                        var match = dotnetVersionRegex.Match(output);
                        if (match.Success && int.Parse(match.Groups["Major"].Value) >= DotnetMinimumVersion)
                        {
                            found = true;
                        }
                    }, cleanOutput: true);
                    if (found)
                    {
                        // Prepending the folder makes this dotnet win PATH lookups in this process
                        // and in any process it starts.
                        if (folder != "")
                            Environment.SetEnvironmentVariable("PATH", folder + ":" +
                                                                       Environment.GetEnvironmentVariable("PATH"));
                        path = dotnet;
                        return true;
                    }
                }
                catch (Exception)
                {
                    // .NET may not be in the path, lets not fail hard.
                }
            }
        }

        // No candidate qualified, so Install falls back to a bare "dotnet".
        path = null;
        return false;
    }

    public override bool IsDotNetInstalled(InstallationContext context)
    {
        // The path is discarded, but a successful check still prepends the folder to PATH.
        return FindDotnet(context, out _);
    }

    public override void RegisterInstallation(InstallationContext context)
    {
        // The version comes from the first OpenTap entry, so at least one must exist; Bitness is
        // always X64, whatever Architecture holds.
        var reg = new ExistingInstallation()
        {
            Version = context.Installer.OpenTap[0].Version,
            Location = context.InstallConfiguration.Destination,
            Architecture = context.InstallConfiguration.InstallationOption.ToString(),
            Shortcuts = context.Installer.StartMenuShortcuts.ToList(),
            Bitness = InstallationOption.X64
        };

        // This JSON has the same shape that GetExistingInstallation deserializes.
        var data = JsonSerializer.Serialize(reg);

        // We write to $HOME/.local/share/Keysight/<ProductID>
        var regFile = GetInstallRegistrationFile(context);
        var dir = Path.GetDirectoryName(regFile);
        if (!Directory.Exists(regFile) && dir is not null)
            Directory.CreateDirectory(dir, Perm755);
        // The folder gets 755 and the file 644, so other users can read the registration but only
        // the owner can change it.
        File.WriteAllText(regFile, data);
        File.SetUnixFileMode(regFile, Perm644);

        LogHeader("Successfully registered installation");
    }
    
    public override void UnregisterInstallation(InstallationContext context)
    {
        var path = GetInstallRegistrationFile(context);
        if (File.Exists(path))
            File.Delete(path);

        // The shared registration folder is deleted only when it is empty, so registrations of
        // other products survive.
        var regDir = Path.Combine(GetDefaultInstallationPath(context), "Keysight");
        if (Directory.EnumerateFileSystemEntries(regDir).Any() == false)
        {
            Directory.Delete(regDir);
        }
    }

    private string GetShortcutInstallPath(StartMenuShortcut shortcut)
    {
        // Built from the home folder and the identifier alone, so Install and Uninstall compute
        // the same file, e.g. ~/.local/share/applications/<prefix>_editor.desktop for identifier
        // "editor".
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share",
            "applications", $"keysight_{shortcut.Identifier}.desktop");
    }

    public override void Uninstall(InstallationContext context)
    {
        try
        {
            // A missing ExistingInstallation throws here and is wrapped by the catch below.
            var location = context.InstallConfiguration.ExistingInstallation!.Location;
            if (Directory.Exists(location))
            {
                // If the rename probe fails, the folder is removed as root. runPrivileged is
                // false, so pkexec is started directly without the generated script.
                if (NeedsRootToDelete(location))
                {
                    var args = new List<string> {"rm", "-rf", "--", $"\"{location}\""};
                    var status = StartProcess("pkexec", args, false, null!);
                    if (status != 0)
                        throw new InstallerException(
                            $"Failed to delete directory '{location}' with elevated privileges. Exit code: {status}");
                }
                else
                {
                    // Used when the current user can rename the folder, so no elevation is needed.
                    Directory.Delete(location, recursive: true);
                }
            }

            // A registration without shortcuts removes no launchers.
            foreach (var startMenuShortcut in context.InstallConfiguration.ExistingInstallation.Shortcuts ?? [])
            {
                var path = GetShortcutInstallPath(startMenuShortcut);
                if (File.Exists(path))
                    File.Delete(path);
            }
        }
        catch (Exception e)
        {
            // Any failure, elevated or not, is reported with the location and the original
            // exception attached.
            throw new InstallerException(
                "Failed to completely remove existing installation: " +
                context.InstallConfiguration.ExistingInstallation?.Location, e);
        }
    }

    protected override void OnOpenTapInstalled(InstallationContext context)
    {
        // Gives the tap executable execute bits so it can be launched; nothing happens when the
        // file is absent.
        var file = Path.Combine(context.InstallConfiguration.Destination, TapExecutableFileName);   
        if(File.Exists(file))
            File.SetUnixFileMode(file, Perm755);
    }

    private void PatchRcFile()
    {
        var userInfo = GetUserInfo(Environment.UserName);
        if (userInfo is null) throw new Exception("Failed to lookup user");

        // The rc file follows the login shell from the passwd entry; any shell outside this list
        // aborts the .NET setup.
        var rcFile = userInfo.Shell switch
        {
            Shell.Bash => Path.Combine(userInfo.HomeDirectory, ".bashrc"),
            Shell.Fish => Path.Combine(userInfo.HomeDirectory, ".config", "fish", "config.fish"),
            Shell.Zsh => Path.Combine(userInfo.HomeDirectory, ".zshrc"),
            Shell.Ksh => Path.Combine(userInfo.HomeDirectory, ".kshrc"),
            Shell.Tcsh => Path.Combine(userInfo.HomeDirectory, ".tcshrc"),
            _ => null
        };

        if (rcFile is null) throw new Exception("Could not detect the user shell");
        // Ensure RC file exists
        var dir = Path.GetDirectoryName(rcFile);
        // Only a subfolder such as fish's .config/fish is created; the home folder itself is
        // assumed to exist.
        if (dir is not null && dir != userInfo.HomeDirectory && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // An empty file is created because EnsureEnvExistsInFile opens with FileMode.Open, which
        // requires the file to exist.
        if (!File.Exists(rcFile))
        {
            // Create the file
            using var _ = File.Create(rcFile);
        }

        // The PATH value refers to $DOTNET_ROOT, so its line has to come after DOTNET_ROOT in the
        // file.
        EnsureEnvExistsInFile(userInfo.Shell, rcFile, new Dictionary<string, string>
        {
            ["DOTNET_ROOT"] = "$HOME/.dotnet",
            ["PATH"] = "$DOTNET_ROOT:$DOTNET_ROOT/tools:$PATH",
        });
    }

    private void EnsureEnvExistsInFile(Shell shell, string rcFile, Dictionary<string, string> envs)
    {
        // Reader and writer share one stream. After a scan reads to the end, the stream is
        // positioned there, so anything the writer emits is appended.
        using var stream = File.Open(rcFile, FileMode.Open);
        using var reader = new StreamReader(stream);
        using var writer = new StreamWriter(stream);
        var logHeader = false;
        foreach (var (env, value) in envs)
        {
            // The same assignment is written in each shell's syntax; tcsh escapes colons, so
            // "$DOTNET_ROOT:$PATH" becomes "$DOTNET_ROOT\:$PATH".
            var envLine = shell switch
            {
                Shell.Bash => $"export {env}={value}",
                Shell.Zsh => $"export {env}={value}",
                Shell.Ksh => $"export {env}={value}",
                Shell.Fish => $"set -gx {env} {value}",
                Shell.Tcsh => $"setenv {env} {value.Replace(":", "\\:")}",
                _ => null
            };
            if (envLine is null)
            {
                // Unknown shells produce no line, and the file is left unchanged.
                LogInfo("Could not determine which shell file to patch");
                return;
            }

            var alreadyPatched = false;
            while (!reader.EndOfStream)
            {
                // Only trailing whitespace is ignored; a line that differs in leading spaces or
                // quoting does not count as already patched.
                var line = reader.ReadLine()?.TrimEnd();
                if (line != envLine) continue;

                alreadyPatched = true;
                break;
            }

            if (alreadyPatched) continue;

            // The log message appears once per file, and only when something is actually written.
            if (!logHeader)
            {
                logHeader = true;
                LogInfo($"Patching shell rc file: {rcFile}");
            }

            // A blank line and a marker comment set the added line apart from existing content.
            writer.WriteLine();
            writer.WriteLine("# Added by Keysight SmartInstaller");
            writer.WriteLine(envLine);
        }
    }

    /// <summary>
    /// FindDotnet rejects runtimes whose major version is below this.
    /// </summary>
    private static readonly int DotnetMinimumVersion = 9;

    /// <summary>
    /// Fields follow the seven colon-separated columns of a passwd entry, in order.
    /// </summary>
    private record UserInfo(
        string Username,
        string Password,
        int UserId,
        int GroupId,
        string Gecos,
        string HomeDirectory,
        Shell Shell);

    /// <summary>
    /// Unknown covers any login shell whose file name is not matched below.
    /// </summary>
    private enum Shell
    {
        Unknown,
        Bash,
        Fish,
        Zsh,
        Ksh,
        Tcsh
    }

    private static UserInfo? GetUserInfo(string usernameOrUserId)
    {
        // getent passwd accepts either a user name or a numeric ID.
        var startInfo = new ProcessStartInfo
        {
            FileName = "getent",
            ArgumentList = { "passwd", usernameOrUserId },
            RedirectStandardOutput = true
        };

        var process = Process.Start(startInfo);
        var output = process?.StandardOutput.ReadToEnd();
        // An empty output means getent found no such user, and callers turn null into an
        // exception.
        if (string.IsNullOrEmpty(output))
            return null;

        // "user:x:1000:1000:User:/home/user:/bin/bash" gives IDs 1000/1000, home /home/user and
        // shell bash; non-numeric ID fields make int.Parse throw.
        var parts = output.TrimEnd().Split(':');
        var username = parts[0];
        var password = parts[1];
        var userId = int.Parse(parts[2]);
        var groupId = int.Parse(parts[3]);
        var gecos = parts[4];
        var homeDirectory = parts[5];

        // Only the last path segment is compared, so /usr/bin/zsh and /bin/zsh both map to Zsh.
        var shellName = parts[6].TrimEnd().Split(Path.DirectorySeparatorChar).Last();
        var shell = shellName switch
        {
            "bash" => Shell.Bash,
            "fish" => Shell.Fish,
            "zsh" => Shell.Zsh,
            "ksh" => Shell.Ksh,
            "tcsh" => Shell.Tcsh,
            _ => Shell.Unknown
        };

        return new UserInfo(username, password, userId, groupId, gecos, homeDirectory, shell);
    }
    
    public static bool NeedsRootToDelete(string path)
    {
        try
        {
            if (!Directory.Exists(path))
                return false;
    
            var parentDir = Path.GetDirectoryName(path);
            // Without a reachable parent the rename probe cannot run, so elevation is assumed.
            if (string.IsNullOrEmpty(parentDir) || !Directory.Exists(parentDir))
                return true;
 
            // Renaming needs write access to the parent, as deleting does; /opt/app is moved to
            // /opt/app.testdelete and straight back.
            var tempName = Path.Combine(parentDir, Path.GetFileName(path) + ".testdelete");
            Directory.Move(path, tempName);
            Directory.Move(tempName, path);
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // These exceptions strongly indicate permission issues
            return true;
        }
        catch (IOException)
        {
            // In some cases IO exceptions might be due to permissions
            // but we need to be careful as they can also occur for other reasons
            return true;
        }
        catch
        {
            // For any other exceptions, assume we might need root privileges
            // to be safe
            return true;
        }
    }
}
