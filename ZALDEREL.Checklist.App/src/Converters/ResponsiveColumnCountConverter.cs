/*
 * Returns two columns when the bound width reaches Breakpoint (default 1320), otherwise one; for
 * example, 1400 gives 2 and non-double input gives 1. Works one way only.
 */
using System.Globalization;
using System.Windows.Data;

namespace ZALDEREL.Checklist.App.Converters;

public sealed class ResponsiveColumnCountConverter : IValueConverter
{
    public double Breakpoint { get; set; } = 1320;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is double width && width >= Breakpoint ? 2 : 1;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
