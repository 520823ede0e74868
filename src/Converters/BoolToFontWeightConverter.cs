/*
 * One-way binding converter that turns a boolean into a font weight for display.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Keysight.SmartInstaller.Converters;

public class BoolToFontWeightConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true gives Bold; false, null or any other value gives Normal.
        return value is true ? FontWeight.Bold : FontWeight.Normal;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
