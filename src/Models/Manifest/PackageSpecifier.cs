/*
 * Names one package. GetPackageCacheName appends the version, a non-AnyCPU architecture and a
 * non-Windows OS, each after a dot; for example, A, 1.0, x64 and Linux give
 * A.1.0.x64.Linux.TapPackage.
 */
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class PackageSpecifier
{
    [XmlAttribute] public string Name { get; set; }
    [XmlAttribute] public string Version { get; set; }
    [XmlAttribute] public string OS { get; set; }
    [XmlAttribute] public string Architecture { get; set; }
    [XmlAttribute] public bool PrivilegesRequired { get; set; }

    public string GetPackageCacheName()
    {
        return Name + (Version is not null ? "." + Version : "") +
               (this.Architecture is not null && this.Architecture != "AnyCPU" ? "." + this.Architecture : "") +
               (!string.IsNullOrEmpty(OS) && OS != "Windows" ? "." + OS : "") + ".TapPackage";
    }
}
