namespace Keysight.SmartInstaller.PlatformInstallers;

/// <summary>
/// .NET could not be installed; the user is asked to install it by hand.
/// </summary>
public class DotNetInstallException : InstallerException
{
    public DotNetInstallException(string message) : base(message)
    {
    }
}
