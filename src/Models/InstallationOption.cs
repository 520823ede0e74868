/*
 * Enumerates the installation choices: none, x64, or x86.
 */
namespace Keysight.SmartInstaller.Models;

public enum InstallationOption
{
    None,
    X64,
    X86
}
