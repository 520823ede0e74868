/*
 * Describes an installation already found on the machine: its version, location, architecture and
 * bitness, optional shortcuts, and the uninstall command, which is an empty string when not set.
 */
using System.Collections.Generic;
using Keysight.SmartInstaller.Models.Manifest;

namespace Keysight.SmartInstaller.Models;

public class ExistingInstallation
{
    public required string Version { get; init; }
    public required string Location { get; init; }
    public required string Architecture { get; init; }
    public InstallationOption Bitness { get; init; }
    public List<StartMenuShortcut>? Shortcuts { get; init; }
    public string UninstallString { get; init; } = string.Empty;
}
