/*
 * A shortcut entry read from manifest XML attributes: the executable, its display name, an
 * identifier and an icon.
 */
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class StartMenuShortcut
{
    [XmlAttribute] public string Executable { get; set; }
    [XmlAttribute] public string DisplayName { get; set; }
    [XmlAttribute] public string Identifier { get; set; }
    [XmlAttribute] public string Icon { get; set; }
}
