/*
 * Carries the user's install choices: the destination, flags for clean, update, keep-existing,
 * uninstall, quiet and verbose runs, the chosen bitness, the installer path, any detected existing
 * installation, and the selected options, which start as an empty list.
 */
using System.Collections.Generic;
using Keysight.SmartInstaller.Models.Manifest;

namespace Keysight.SmartInstaller.Models;

public class InstallConfiguration
{
    public required string Destination { get; set; }
    public bool Clean { get; set; }
    public bool IsUpdate { get; set; }
    public bool KeepExisting { get; set; }
    public bool IsUninstall { get; set; }
    public bool Quiet { get; set; }
    public bool Verbose { get; set; }
    public InstallationOption InstallationOption { get; set; }
    public string? InstallerPath { get; set; }
    public ExistingInstallation? ExistingInstallation { get; set; }
    public List<Option> Options { get; set; } = new();
}
