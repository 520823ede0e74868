/*
 * One-way binding converter that maps a ProgressState to a progress value, which is full once the
 * step has finished either way.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.Converters;

public class StateToValueConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Success and Failed both give 100; every other value, including null, gives 0.
        return value is ProgressState.Success or ProgressState.Failed ? 100d : 0d;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
