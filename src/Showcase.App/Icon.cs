using System.Windows;

namespace Showcase.App;

/// <summary>An icon glyph (a Segoe Fluent Icons character) that a button shows beside its text.</summary>
public static class Icon
{
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.RegisterAttached(
        "Glyph", typeof(string), typeof(Icon), new PropertyMetadata(null));

    public static string? GetGlyph(DependencyObject element) => (string?)element.GetValue(GlyphProperty);

    public static void SetGlyph(DependencyObject element, string? glyph) => element.SetValue(GlyphProperty, glyph);
}
