using System;
using System.Windows;
using System.Windows.Media;

namespace PelleRix.Win.UI;

/// <summary>
/// Holds one theme colour through a resource reference and says when it changes, so code that
/// paints with theme colours can follow a theme switch.
/// </summary>
public sealed class ThemeProbe : FrameworkElement
{
    /// <summary>
    /// Dependency properties skip the callback when the new value equals the old one, so Changed
    /// fires only on a real colour change, including one that comes from a theme switch.
    /// </summary>
    public static readonly DependencyProperty SwatchProperty =
        DependencyProperty.Register(nameof(Swatch), typeof(Color), typeof(ThemeProbe),
            new PropertyMetadata(default(Color),
                (d, _) => ((ThemeProbe)d).Changed?.Invoke()));

    public Color Swatch { get => (Color)GetValue(SwatchProperty); set => SetValue(SwatchProperty, value); }

    /// <summary>
    /// Raised from the property-changed callback whenever <see cref="Swatch"/> changes.
    /// </summary>
    public event Action? Changed;

    public ThemeProbe()
    {
        // Zero-sized and inert: it only carries the colour.
        Width = 0;
        Height = 0;
        IsHitTestVisible = false;
        Focusable = false;

        // The theme's accent colour.
        SetResourceReference(SwatchProperty, "AccentColor");
    }
}
