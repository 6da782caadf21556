using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Showcase.App;

/// <summary>Collapses an element when the bound value is null or an empty string.</summary>
public sealed class NotNullToVisibility : IValueConverter
{
    /// <summary>
    /// The converter holds no state, so one shared instance serves every binding.
    /// </summary>
    public static NotNullToVisibility Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null or "" ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// One-way only; a two-way binding throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
