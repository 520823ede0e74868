/*
 * One log line for display, with Information level and no header flag unless set.
 */
using Avalonia.Logging;

namespace Keysight.SmartInstaller.Models;

public class LogMessage(string message)
{
    public string Message { get; set; } = message;
    public bool IsHeader { get; set; }
    public LogEventLevel LogLevel { get; set; } = LogEventLevel.Information;
}
