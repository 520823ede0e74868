/*
 * A selectable install option read from manifest XML. Default and Enabled are expressions: either
 * a boolean literal, parsed without regard to case, or a context key. The only key is IsNotX86,
 * which is true unless the OS architecture is X86. IsDefault is computed in the constructor,
 * before the XML attributes are applied, so callers must call Reevaluate after loading to pick up
 * the parsed Default. Any other expression throws InvalidOperationException.
 */
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class Option
{
    private bool isdefault;
    [XmlAttribute] public string Name { get; set; }
    [XmlAttribute] public string Default { get; set; }
    [XmlAttribute] public string Enabled { get; set; }
    [XmlAttribute] public bool Visible { get; set; }
    [XmlAttribute] public string Text { get; set; }
    [XmlAttribute] public string Description { get; set; }
    [XmlAttribute] public string Group { get; set; }
    [XmlAttribute] public string Tooltip { get; set; }

    private Dictionary<string, bool> context = new()
    {
        ["IsNotX86"] = !RuntimeInformation.OSArchitecture.Equals(System.Runtime.InteropServices.Architecture.X86)
    };

    public Option()
    {
        Visible = true;
        Default = "true";
        Enabled = "true";
        IsDefault = Evaluate(Default);
        Group = "Additional Installations";
    }

    public bool IsDefault
    {
        get => isdefault;
        set => isdefault = value;
    }

    public bool IsEnabled => Evaluate(Enabled);

    public void Reevaluate()
    {
        IsDefault = Evaluate(Default);
    }

    private bool Evaluate(string expression)
    {
        if (bool.TryParse(expression, out bool b))
            return b;
        if (context is not null && context.TryGetValue(expression, out bool v))
            return v;

        throw new InvalidOperationException($"Unknown expression: '{expression}'");
    }
}
