/*
 * Picks a brush for a ProgressState in bindings: Indeterminate, Failed and Success each get a
 * fixed color brush, and any other state or non-ProgressState value gets a transparent brush, so
 * nothing visible is drawn.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.Converters;

public class StateToBrushConverter : IValueConverter
{
    /// <summary>
    /// The brushes are static, so they are built once and shared by every converter instance.
    /// </summary>
    private static readonly IBrush IndeterminateBrush = new SolidColorBrush(Color.Parse("#346EE3"));
    private static readonly IBrush FailedBrush = new SolidColorBrush(Color.Parse("#e74c3c"));
    private static readonly IBrush SuccessBrush = new SolidColorBrush(Color.Parse("#2ecc71"));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is ProgressState status)
            return status switch
            {
                ProgressState.Indeterminate => IndeterminateBrush,
                ProgressState.Failed => FailedBrush,
                ProgressState.Success => SuccessBrush,
                _ => Brushes.Transparent
            };

        return Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
