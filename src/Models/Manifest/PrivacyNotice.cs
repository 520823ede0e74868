/*
 * Privacy section: optional metrics text, repeated Purposes elements, and a community-license flag
 * that defaults to false.
 */
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class PrivacyNotice
{
    public string? ApplicationMetrics { get; set; }

    [XmlElement("Purposes")]
    public List<string> Purposes { get; set; }

    public bool ShowCommunityLicense { get; set; } = false;
}
