/*
 * Runs the platform installer's steps in a fixed order. An uninstall prepares, removes and
 * unregisters, then stops. Otherwise an existing installation is either removed first (Clean) or
 * prepared for update, .NET is installed if it is missing, and the install is followed by
 * registration. Exceptions from any step reach the caller.
 */
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;

namespace Keysight.SmartInstaller.Services;

/// <summary>
/// The one install or uninstall sequence that both the window and quiet mode run.
/// </summary>
public class InstallService
{
    private readonly InstallationContext _context;
    private readonly IPlatformInstaller _installer;

    public InstallService(InstallationContext context, IPlatformInstaller installer)
    {
        _context = context;
        _installer = installer;
    }

    public void Run()
    {
        var configuration = _context.InstallConfiguration;

        if (configuration.IsUninstall)
        {
            _installer.PrepareUninstall(_context);
            _installer.Uninstall(_context);
            _installer.UnregisterInstallation(_context);
            return;
        }

        if (configuration.ExistingInstallation != null)
        {
            if (configuration.Clean)
            {
                _installer.PrepareUninstall(_context);
                _installer.Uninstall(_context);
            }
            else
            {
                _installer.PrepareUpdate(_context);
            }
        }

        if (!_installer.IsDotNetInstalled(_context))
            _installer.InstallDotNet(_context);

        _installer.Install(_context);
        // Registration runs only after Install returns, so a failing install leaves no
        // registration.
        _installer.RegisterInstallation(_context);
    }
}
