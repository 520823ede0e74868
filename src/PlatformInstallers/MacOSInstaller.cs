/*
 * Reuses every behaviour of the Linux installer unchanged on macOS.
 */
namespace Keysight.SmartInstaller.PlatformInstallers;

public class MacOSInstaller : LinuxInstaller
{
}
