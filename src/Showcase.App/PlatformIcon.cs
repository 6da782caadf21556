/*
 * Maps a platform family key to a vector icon resource named "PlatformIcon." plus the key. Two
 * binding converters feed the same lookup, one from the key itself and one from a platform's
 * display name.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Showcase.Core.Models;

namespace Showcase.App;

/// <summary>Finds a platform's icon among the application's resources, falling back to the generic one.</summary>
public static class PlatformIcon
{
    /// <summary>
    /// Uses the bound value directly as the family key; any value that is not a string becomes null
    /// and shows no icon.
    /// </summary>
    public static IValueConverter Converter { get; } = new ToGeometry(value => value as string);

    /// <summary>
    /// Finds the family whose display name equals the bound text; when none matches, FirstOrDefault
    /// gives null and no icon is shown.
    /// </summary>
    public static IValueConverter ByNameConverter { get; } = new ToGeometry(value =>
        Platforms.Families.FirstOrDefault(f => Platforms.DisplayName(f) == value as string));

    public static Geometry? For(string? family)
    {
        if (family == null)
            return null;

        // A family with no resource of its own falls back to the generic icon; the result is null
        // only if that resource is missing too.
        return Application.Current.TryFindResource("PlatformIcon." + family) as Geometry
            ?? Application.Current.TryFindResource("PlatformIcon.other") as Geometry;
    }

    private sealed class ToGeometry : IValueConverter
    {
        private readonly Func<object?, string?> _family;

        public ToGeometry(Func<object?, string?> family) => _family = family;

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => For(_family(value));

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
