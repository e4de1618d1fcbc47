using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PelleRix.Win.UI;

/// <summary>
/// The fader's dB scale: paints +12/+6/0/-6/-12/-20 and the Minimum end along the target
/// Slider's own track, so the marks follow the fader on any skin.
/// </summary>
/// <remarks>
/// Hit-transparent, and the slider stays where it is: this only draws.
/// Positions come off the Thumb's own travel and pile-ups of labels are pushed apart.
/// </remarks>
public sealed class FaderScale : FrameworkElement
{
    public static readonly DependencyProperty MarkBrushProperty =
        DependencyProperty.Register(nameof(MarkBrush), typeof(Brush), typeof(FaderScale),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush MarkBrush { get => (Brush)GetValue(MarkBrushProperty); set => SetValue(MarkBrushProperty, value); }

    public FaderScale()
    {
        // Clicks pass through the scale to the slider underneath.
        IsHitTestVisible = false;
        // The theme's muted foreground.
        SetResourceReference(MarkBrushProperty, "Muted");
    }

    private static readonly double[] Values = { 12, 6, 0, -6, -12, -20 };
    private static readonly string[] Labels = { "+12", "+6", "0", "−6", "−12", "−20" };

    private Slider? _slider;
    public Slider? Target
    {
        get => _slider;
        set
        {
            // The old slider's handlers are detached so it no longer redraws this scale or holds a
            // reference to it.
            if (_slider != null)
            {
                _slider.Loaded -= Redraw;
                _slider.SizeChanged -= Redraw;
            }

            _slider = value;

            if (_slider != null)
            {
                _slider.Loaded += Redraw;
                _slider.SizeChanged += Redraw;
            }

            InvalidateVisual();
        }
    }

    private void Redraw(object sender, EventArgs e) => InvalidateVisual();

    /// <summary>
    /// The track's top and usable span inside the Slider, measured from the template's PART_Track
    /// and its Thumb. Until the template has laid out, the whole height is used.
    /// </summary>
    private (double Top, double Span) Throw(double height)
    {
        try
        {
            // This needs an applied template with a Track named PART_Track. Any other template
            // falls back to the full height.
            if (_slider?.Template?.FindName("PART_Track", _slider) is Track track && track.ActualHeight > 0)
            {
                double thumb = track.Thumb?.ActualHeight ?? 0;
                // The value sits at the thumb's centre, so travel starts half a thumb down. For
                // example, a 200 px track with a 20 px thumb gives top = track Y + 10 and a span
                // of 180.
                double top = track.TranslatePoint(new Point(0, 0), _slider).Y + thumb / 2;
                // The span is kept at least 1 even when the thumb fills the track.
                return (top, Math.Max(1, track.ActualHeight - thumb));
            }
        }
        catch (InvalidOperationException)
        {
            // not in a visual tree yet: fall through
        }

        return (0, height);
    }

    // Positions come off the Thumb's own travel; label widths are measured, and pile-ups are
    // pushed up from the bottom so neighbouring labels do not overlap.
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        // There is no target or too little room, so nothing is drawn.
        if (_slider == null || w < 16 || h < 30) return;

        double min = _slider.Minimum;
        double max = _slider.Maximum;
        // This guards the division below when Minimum equals Maximum.
        double span = Math.Max(1e-6, max - min);

        (double trackTop, double trackSpan) = Throw(h);

        const double Size = 13.5;
        // Text is shaped for this element's DPI so it renders crisply.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Consolas is used when no MonoFont resource is found.
        var typeface = new Typeface(TryFindResource("MonoFont") is FontFamily f ? f : new FontFamily("Consolas"),
                                    FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        var pen = new Pen(MarkBrush, 1);

        int n = Values.Length + 1; // the six marks plus the Minimum end
        var y = new double[n];
        var text = new FormattedText[n];

        for (int i = 0; i < n; i++)
        {
            // the last mark sits at the Slider's own Minimum, labelled −∞
            double db = i == Values.Length ? min : Values[i];
            string label = i == Values.Length ? "−∞" : Labels[i];

            // Maximum maps to the top and Minimum to the bottom. With min -60, max 12, top 10 and
            // span 180, 0 dB lands at 10 + 12/72 × 180 = 40. Marks outside Minimum..Maximum land
            // beyond the track.
            y[i] = trackTop + (max - db) / span * trackSpan;
            text[i] = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                                        typeface, Size, MarkBrush, dpi);
        }

        var lane = (double[])y.Clone();
        // Every label is taken to be as tall as the first.
        double digits = text[0].Height;
        // The bottom label's centre is kept at least half a line above the bottom edge.
        lane[n - 1] = Math.Min(lane[n - 1], h - digits / 2);
        // Working upward, each label sits at least one line height above the label below it. For
        // example, with a 16 px line and the one below at 300, a label at 296 moves to 284.
        for (int i = n - 2; i >= 0; i--) lane[i] = Math.Min(lane[i], lane[i + 1] - digits);
        // The top label is kept inside the top edge.
        if (lane[0] < digits / 2) lane[0] = digits / 2;

        for (int i = 0; i < n; i++)
        {
            // Ticks stay at the true position; only the labels move.
            dc.DrawLine(pen, new Point(w - 5, y[i]), new Point(w, y[i]));
            // Labels are right-aligned to end at w - 8, which leaves 3 px before the tick at w -
            // 5.
            dc.DrawText(text[i], new Point(w - 8 - text[i].Width, lane[i] - digits / 2));
        }
    }
}
