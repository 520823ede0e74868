/*
 * Reads a package XML file in its schema namespace. FromXml returns null when the file does not
 * exist, and Extensions collects the Installer items found inside its wrapping element.
 */
using Keysight.SmartInstaller.Models.Manifest;
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models;

[XmlRoot("Package", Namespace = "http://opentap.io/schemas/package")]
public class Package
{
    [XmlAttribute]
    public string Version { get; set; }

    [XmlArrayItem("Installer")]
    public List<Installer> Extensions { get; set; }

    public Package()
    {
        Extensions = new List<Installer>();
    }

    public static Package? FromXml(string path)
    {
        if (File.Exists(path))
            using (Stream s = File.OpenRead(path))
            if (new XmlSerializer(typeof(Package)).Deserialize(s) is Package t)
                return t;

        return null;
    }
}
