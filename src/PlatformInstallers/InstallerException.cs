/*
 * Exception for installation failures, carrying a message and optionally the underlying cause.
 */
namespace Keysight.SmartInstaller.PlatformInstallers;

public class InstallerException : Exception
{
    public InstallerException(string message) : base(message)
    {
    }

    public InstallerException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
