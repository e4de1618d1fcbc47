/*
 * Draws a smooth, filled curve through 25 level values on a WPF element that takes no input, focus
 * or automation peer. Callers push levels through SetFractions, which cleans and stores them and
 * asks for a redraw only when something changed. Clear zeroes the levels and hides the curve.
 * OnRender turns each level into a point at the centre of its slot, builds one geometry and draws
 * it with a fill and pen taken from a static cache keyed by tint, which follows the AccentColor
 * resource.
 */
namespace PelleRix.Win.UI;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;

/// <summary>
/// A 25-bar spectrum rendered with the accent color: a smooth contour stroke over a vertical
/// gradient fill. It renders nothing until the first frame arrives; <see cref="Clear"/> hides it again.
/// </summary>
public sealed class SpectrumOverlay : FrameworkElement
{
    private const int Count = 25;
    /// <summary>
    /// Changes no larger than this are ignored, so tiny jitter in the levels does not cause a
    /// redraw.
    /// </summary>
    private const float Epsilon = 0.0001f;

    private static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(
            nameof(Tint),
            typeof(Color),
            typeof(SpectrumOverlay),
            new FrameworkPropertyMetadata(
                Color.FromRgb(0x3C, 0xF2, 0xFF),
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// One cache is shared by every instance, and entries are only ever added, never removed.
    /// </summary>
    private static readonly Dictionary<Color, Paint> Paints = [];

    private readonly float[] _fractions = new float[Count];
    private readonly Point[] _points = new Point[Count];
    private bool _shown;

    public SpectrumOverlay()
    {
        IsHitTestVisible = false;
        Focusable = false;
        SnapsToDevicePixels = false;
        // Tint follows the AccentColor resource, and because the property affects rendering, a
        // theme change triggers a redraw.
        SetResourceReference(TintProperty, "AccentColor");
    }

    private Color Tint => (Color)GetValue(TintProperty);

    protected override AutomationPeer? OnCreateAutomationPeer() => null;

    public void SetFractions(ReadOnlySpan<float> fractions)
    {
        // The first call after construction or Clear always redraws, even when the new levels
        // equal the stored ones, such as all zeros.
        var changed = !_shown;
        for (var i = 0; i < Count; i++)
        {
            // Missing entries become 0 and extra entries are ignored; NaN becomes 0 and other
            // values are clamped, so 1.3 becomes 1 and -0.2 becomes 0.
            var f = i < fractions.Length ? fractions[i] : 0f;
            f = float.IsNaN(f) ? 0f : Math.Clamp(f, 0f, 1f);
            if (Math.Abs(f - _fractions[i]) <= Epsilon)
            {
                continue;
            }

            _fractions[i] = f;
            changed = true;
        }

        _shown = true;
        if (changed)
        {
            InvalidateVisual();
        }
    }

    public void Clear()
    {
        // The levels are zeroed even when already hidden, so the next SetFractions compares
        // against zeros.
        Array.Clear(_fractions);
        if (!_shown)
        {
            return;
        }

        _shown = false;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (!_shown || width <= 0 || height <= 0)
        {
            return;
        }

        // Each bar gets an equal slot, with its point at the slot centre: a width of 250 gives a
        // step of 10 and x values 5, 15, …, 245. Y counts down from the top, so a level of 1
        // touches the top edge and 0 lies on the bottom.
        var step = width / Count;
        for (var i = 0; i < Count; i++)
        {
            _points[i] = new Point(step * (i + 0.5), height * (1f - _fractions[i]));
        }

        // Midpoint quadratic smoothing: segments run control -> midpoint through the bars.
        var path = new StreamGeometry();
        using (var g = path.Open())
        {
            var first = _points[0];
            var last = _points[Count - 1];
            // The figure starts on the baseline under the first bar, and the unstroked rise here
            // and drop at the end close the fill without drawing vertical edges.
            g.BeginFigure(new Point(first.X, height), isFilled: true, isClosed: false);
            g.LineTo(first, isStroked: false, isSmoothJoin: false);
            for (var i = 1; i < Count; i++)
            {
                var c = _points[i - 1];
                var m = _points[i];
                var mid = new Point((c.X + m.X) / 2.0, (c.Y + m.Y) / 2.0);
                g.QuadraticBezierTo(c, mid, isStroked: true, isSmoothJoin: true);
            }

            // The last curve segment ends at a midpoint, so this straight run carries the stroke
            // onto the last bar's point.
            g.LineTo(last, isStroked: true, isSmoothJoin: true);
            g.LineTo(new Point(last.X, height), isStroked: false, isSmoothJoin: false);
        }

        path.Freeze();
        var paint = PaintFor(Tint);
        dc.DrawGeometry(paint.Fill, paint.Stroke, path);
    }

    private static Paint PaintFor(Color tint)
    {
        if (Paints.TryGetValue(tint, out var cached))
        {
            return cached;
        }

        // Fill and stroke are frozen and cached per tint so every draw reuses them.
        var fill = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(WithAlpha(tint, 0.16), 0),
                new GradientStop(WithAlpha(tint, 0.03), 1),
            },
            new Point(0, 0),
            new Point(0, 1));
        // The gradient runs from alpha 0.16 at the top of the geometry's bounds to 0.03 at its
        // bottom, because brush coordinates default to relative bounding-box units.
        fill.Freeze();

        var strokeBrush = new SolidColorBrush(WithAlpha(tint, 0.40));
        strokeBrush.Freeze();
        var stroke = new Pen(strokeBrush, 1.5)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        stroke.Freeze();

        var paints = new Paint(fill, stroke);
        Paints[tint] = paints;
        return paints;
    }

    private static Color WithAlpha(Color c, double opacity)
        => Color.FromArgb((byte)Math.Round(255.0 * opacity), c.R, c.G, c.B);

    private sealed record Paint(Brush Fill, Pen Stroke);
}
