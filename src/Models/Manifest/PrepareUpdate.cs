/*
 * Holds the Action elements of the manifest's update preparation section.
 */
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class PrepareUpdate
{
    [XmlElement(ElementName = "Action")]
    public List<ActionElement> Actions { get; set; }
}
