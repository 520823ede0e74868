/*
 * Holds a named architecture choice with a checked flag, which is unchecked when no flag is
 * passed.
 */
namespace Keysight.SmartInstaller.Models;

public class Architecture
{
    public string Name { get; set; }
    public bool IsChecked { get; set; }

    public Architecture(string name, bool isChecked = false)
    {
        Name = name;
        IsChecked = isChecked;
    }

}
