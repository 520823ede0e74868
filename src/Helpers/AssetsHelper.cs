/*
 * Opens an embedded Assets resource of this assembly by name; it returns null when no resource
 * matches.
 */
using System.Reflection;

namespace Keysight.SmartInstaller.Helpers;

public static class AssetsHelper
{
    public static Stream? GetStream(string name)
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream($"Keysight.SmartInstaller.Assets.{name}");
    }
}
