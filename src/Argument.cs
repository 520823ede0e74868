namespace Keysight.SmartInstaller;

/// <summary>
/// An option given on the command line, with every value when it is given more than once.
/// </summary>
public class Argument
{
    public List<string> Values { get; } = new();

    /// <summary>
    /// The last value given wins. Empty when the option was never given a value.
    /// </summary>
    public string Value => Values.LastOrDefault() ?? string.Empty;
}
