/*
 * Defines the per-platform installer operations: resolving a default path, checking for and
 * installing .NET, installing, uninstalling, preparing updates and uninstalls, and registering or
 * finding installations, each taking an InstallationContext.
 */
using Keysight.SmartInstaller.Models;
using System;

namespace Keysight.SmartInstaller.PlatformInstallers;

public interface IPlatformInstaller
{
    /// <summary>
    /// Logging is supplied through settable delegates, one per message level.
    /// </summary>
    Action<string> LogInfo { get; set; }
    Action<string> LogHeader { get; set; } 
    Action<string> LogError { get; set; }
    Action<string> LogWarning { get; set; }
    Action<string> LogDebug { get; set; }

    string GetDefaultInstallationPath(InstallationContext context);
    void PrepareUninstall(InstallationContext context);
    void PrepareUpdate(InstallationContext context);
    void Uninstall(InstallationContext context);
    bool IsDotNetInstalled(InstallationContext context);
    void InstallDotNet(InstallationContext context);

    void Install(InstallationContext context);
    void RegisterInstallation(InstallationContext context);
    void UnregisterInstallation(InstallationContext context);
    ExistingInstallation GetExistingInstallation(InstallationContext context);

}
