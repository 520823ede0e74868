/*
 * Root of the installer manifest, read and written with XmlSerializer through FromXML and ToXML.
 * Each of these calls builds a new serializer for the Installer type. Most text properties carry
 * built-in defaults that stay in place when the XML omits the element; the list properties start
 * empty, while EULA, OS, Privacy, PrepareUpdate and PrepareUninstall have no default. Repeated
 * AdditionalRepository and Install elements map straight onto lists, whereas one list of package
 * specifiers is read from inside a wrapping element.
 */
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

[XmlRoot("Installer")]
public class Installer
{
    public static Installer FromXML(Stream stream)
    {
        XmlSerializer serializer = new(typeof(Installer));
        // XmlSerializer throws if the stream does not hold a valid Installer document.
        return (Installer)serializer.Deserialize(stream);
    }

    public static void ToXML(Stream stream, Installer config)
    {
        XmlSerializer serializer = new(typeof(Installer));
        serializer.Serialize(stream, config);
    }

    [XmlElement("AdditionalRepository")]
    public List<string> AdditionalRepositories { get; set; } = new();

    public string ID { get; set; } = "0D8A32D8-2873-4EAC-85F0-CAF8A090D03A";
    public string Name { get; set; } = "Keysight Test Automation 2018";
    public string Publisher { get; set; } = "Keysight Technologies";
    public string URL { get; set; } = "http://keysight.com/find/tap";
    public string EULA { get; set; }
    public string DefaultInstallDir { get; set; } = "Test Automation";
    public string SetupIcon { get; set; } = "Keysight";
    public string SetupBackground { get; set; } = "Packages/SmartInstaller/SetupBackground.png";
    public string SideImage { get; set; } = "Keysight";
    public string TopImage { get; set; } = "Packages/SmartInstaller/TopImage.png";
    public string SignCert { get; set; } = "Keysight Technologies, Inc.";
    public string OS { get; set; }
    public string AppBranding { get; set; } = "Keysight";
    public List<Option> Options { get; set; } = new();
    public List<StartMenuShortcut> StartMenuShortcuts { get; set; } = new();
    public PrivacyNotice Privacy { get; set; }

    [XmlArray("OpenTap")] public List<PackageSpecifier> OpenTap { get; set; } = new();

    [XmlElement(ElementName = "Install")] public List<Install> Install { get; set; } = new();

    [XmlElement("PrepareUpdate")]
    public PrepareUpdate PrepareUpdate { get; set; }
    
    [XmlElement("PrepareUninstall")]
    public PrepareUninstall PrepareUninstall { get; set; }
}
