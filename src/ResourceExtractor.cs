using System.Reflection;

namespace Keysight.SmartInstaller;

/// <summary>
/// Unpacks the payload embedded in the installer into a new temporary folder and makes it the current directory,
/// where every part reads its files from; Cleanup removes it again.
/// </summary>
public class ResourceExtractor
{
    /// <summary>
    /// Only resources under this prefix are unpacked, with the prefix stripped. For example,
    /// Payload/Files/x.exe becomes Files/x.exe in the temp folder.
    /// </summary>
    private const string Prefix = "Payload/";
    private string? _startDirectory;
    private string? _directory;

    public void Extract()
    {
        var assembly = Assembly.GetExecutingAssembly();
        _startDirectory = Directory.GetCurrentDirectory();
        _directory = Directory.CreateTempSubdirectory("SmartInstaller-").FullName;

        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(Prefix)))
        {
            var path = Path.Combine(_directory, name[Prefix.Length..].Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var resource = assembly.GetManifestResourceStream(name)!;
            using var file = File.Create(path);
            resource.CopyTo(file);
        }

        // Set last so that relative paths such as Files\... resolve to the unpacked payload.
        Directory.SetCurrentDirectory(_directory);
    }

    public void Cleanup()
    {
        if (_directory is null || !Directory.Exists(_directory))
            return;
        // The previous directory is restored first, because Windows cannot delete a directory that
        // is the process's current directory.
        Directory.SetCurrentDirectory(_startDirectory!);
        Directory.Delete(_directory, recursive: true);
    }
}
