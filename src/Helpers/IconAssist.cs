/*
 * Declares a string Glyph attached property, null by default, that holds an icon character on an
 * element. Changing it invalidates measure and arrange, so the element's size is recalculated.
 * This class only stores the value.
 */
using System.Windows;

namespace SalonCheckin.Helpers
{
    /// <summary>
    /// Attached property helper for Segoe Fluent Icons glyphs.
    /// Usage: helpers:IconAssist.Glyph="&#xE787;" on a TextBlock.
    /// </summary>
    public static class IconAssist
    {
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.RegisterAttached(
                "Glyph",
                typeof(string),
                typeof(IconAssist),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.AffectsMeasure
                    | FrameworkPropertyMetadataOptions.AffectsArrange));

        public static void SetGlyph(DependencyObject element, string? value)
            => element.SetValue(GlyphProperty, value);

        public static string? GetGlyph(DependencyObject element)
            => (string?)element.GetValue(GlyphProperty);
    }
}
