/*
 * Maps a log level bound from the view to a brush for display: Warning and Error each get their
 * own fixed brush, and any other level, or any value that is not a LogEventLevel (including null),
 * falls back to black.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Logging;
using Avalonia.Media;

namespace Keysight.SmartInstaller.Converters;

public class LogLevelToBrushConverter : IValueConverter
{
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#e74c3c"));
    private static readonly IBrush WarningBrush = new SolidColorBrush(Color.Parse("#e67e22"));
    private static readonly IBrush InfoBrush = Brushes.Black;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is LogEventLevel level)
            return level switch
            {
                LogEventLevel.Warning => WarningBrush,
                LogEventLevel.Error => ErrorBrush,
                _ => InfoBrush
            };

        return InfoBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only one-way bindings can use this converter, since converting a brush back to a level
        // throws.
        throw new NotSupportedException();
    }
}
