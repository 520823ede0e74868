using System.Xml.Serialization;
using Keysight.SmartInstaller.Models.Manifest;

namespace Keysight.SmartInstaller.PlatformInstallers;

/// <summary>
/// The image file that 'tap image install' reads: where to find packages, and which packages to install.
/// </summary>
[XmlRoot("Image")]
public class Image
{
    [XmlArrayItem("Repository")]
    public List<string> Repositories { get; set; } = new();

    [XmlArrayItem("Package")]
    public List<PackageSpecifier> Packages { get; set; } = new();
}
