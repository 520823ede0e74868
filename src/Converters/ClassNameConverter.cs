/*
 * One-way binding converter that shows the runtime type name of the bound value.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace Keysight.SmartInstaller.Converters;

public class ClassNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Gives the short type name without its namespace; a null value gives an empty string.
        return value?.GetType().Name ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
