/*
 * Pairs an optional group name with an optional list of installer options.
 */
using System.Collections.Generic;
using Keysight.SmartInstaller.Models.Manifest;

namespace Keysight.SmartInstaller.Models;

public class GroupedOptions
{
    public string? GroupName { get; set; }
    public List<Option>? Options { get; set; }
}
