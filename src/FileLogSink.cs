using Avalonia.Logging;

namespace Keysight.SmartInstaller;

/// <summary>
/// Appends every message with its time, level and area to a log file.
/// </summary>
public class FileLogSink : ILogSink
{
    private readonly object _lock = new();
    private readonly string _path;

    public FileLogSink(string path)
    {
        // Resolved when created, so the file stays where the installer was started from.
        _path = Path.GetFullPath(path);
    }

    /// <summary>
    /// Every level and area is written.
    /// </summary>
    public bool IsEnabled(LogEventLevel level, string area) => true;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        // Property values are joined after the template, not substituted into it: "Loaded {File}"
        // with "a.xml" gives "Loaded {File} a.xml".
        var message = propertyValues.Length == 0 ? messageTemplate : $"{messageTemplate} {string.Join(", ", propertyValues)}";
        // The lock orders appends within this instance only. Other instances writing the same path
        // don't share it.
        lock (_lock)
            File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {area}: {message}{Environment.NewLine}");
    }
}
