namespace Keysight.SmartInstaller;

/// <summary>
/// The options given on a command line by their long names, with the words that are no option and the options whose argument is missing.
/// </summary>
public class ArgumentCollection : Dictionary<string, Argument>
{
    public string[] UnnamedArguments { get; set; } = [];
    /// <summary>
    /// Long names of options that needed an argument but came last on the command line.
    /// </summary>
    public List<string> MissingArguments { get; } = new();

    public bool Contains(string name) => ContainsKey(name);

    public Argument? GetOrDefault(string name) => this.GetValueOrDefault(name);
}
