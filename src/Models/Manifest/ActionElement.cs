/*
 * A manifest action: an executable and its arguments from XML attributes, plus flags for hiding
 * output, running on update, replacing the log message and tolerating failure.
 */
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class ActionElement
{
    [XmlAttribute] public string Executable { get; set; }
    [XmlAttribute] public string? Arguments { get; set; } = "";
    [XmlAttribute] public bool HideOutput { get; set; }
    [XmlAttribute] public bool ExecuteOnUpdate { get; set; } = true;
    [XmlAttribute] public string? OverrideLogMessage { get; set; }
    [XmlAttribute] public bool AllowFailure { get; set; }
}
