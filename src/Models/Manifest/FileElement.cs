/*
 * Manifest file entry: optional source path and a target path.
 */
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class FileElement
{
    [XmlAttribute] public string? SourcePath { get; set; }
    [XmlAttribute] public string Path { get; set; }
}
