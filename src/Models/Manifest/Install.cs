/*
 * One install block of the manifest, tied to an option name and listing packages, files and
 * actions. The constructor starts PackageSpecifiers as an empty list, while Files and Actions get
 * no initial list.
 */
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class Install
{
    [XmlAttribute] public string Option { get; set; }

    [XmlElement(ElementName = "PackageSpecifier")]
    public List<PackageSpecifier> PackageSpecifiers { get; set; }

    [XmlElement(ElementName = "File")] public List<FileElement> Files { get; set; }

    [XmlElement(ElementName = "Action")] public List<ActionElement> Actions { get; set; }

    public Install()
    {
        PackageSpecifiers = [];
    }
}
