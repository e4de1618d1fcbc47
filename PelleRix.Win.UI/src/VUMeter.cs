using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;

namespace PelleRix.Win.UI;

/// <summary>
/// A VU dial: one needle over an arc marked −20 to +3 VU. Full scale, 0 dBFS, reads +3, so the
/// red zone from 0 VU up starts at −3 dBFS, matching the dial's tooltip.
///
/// <see cref="Level"/> is the strip's mono level. As on a moving-coil meter the needle's swing is
/// proportional to the linear level, and it rises and falls with VU ballistics on the shared
/// <see cref="MeterClock"/>, which it uses only while the needle is still moving.
/// </summary>
public sealed class VUMeter : FrameworkElement
{
    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(double), typeof(VUMeter),
            new FrameworkPropertyMetadata(0.0, (d, _) => ((VUMeter)d).Follow()));

    // The brushes follow the theme through resource references; the defaults apply only
    // when no theme resource is found.
    public static readonly DependencyProperty ScaleBrushProperty =
        DependencyProperty.Register(nameof(ScaleBrush), typeof(Brush), typeof(VUMeter),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty NeedleBrushProperty =
        DependencyProperty.Register(nameof(NeedleBrush), typeof(Brush), typeof(VUMeter),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RedBrushProperty =
        DependencyProperty.Register(nameof(RedBrush), typeof(Brush), typeof(VUMeter),
            new FrameworkPropertyMetadata(Brushes.Red, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Mono level, linear 0..1. The needle swings towards it.</summary>
    public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }

    public Brush ScaleBrush { get => (Brush)GetValue(ScaleBrushProperty); set => SetValue(ScaleBrushProperty, value); }
    public Brush NeedleBrush { get => (Brush)GetValue(NeedleBrushProperty); set => SetValue(NeedleBrushProperty, value); }
    public Brush RedBrush { get => (Brush)GetValue(RedBrushProperty); set => SetValue(RedBrushProperty, value); }

    // 0 dBFS reads +3 VU.
    private const double Headroom = 3;
    // The arc runs this many degrees either side of straight up.
    private const double Sweep = 50;
    // A VU needle covers 99% of a step in 300 ms, a time constant of about 65 ms; each 33 ms
    // clock tick closes this share of the gap.
    private static readonly double Ballistic = 1 - Math.Exp(-33.0 / 65.0);
    // Closer than this the needle is drawn at the level and the clock is let go.
    private const double Settled = 0.001;

    private static readonly double[] Marks = { -20, -10, -7, -5, -3, -2, -1, 0, 1, 2, 3 };
    private static readonly string[] Labels = { "20", "10", "7", "5", "3", "", "", "0", "", "", "+3" };

    private readonly Action _tick;
    // Where the needle is drawn: the linear level it has reached, 0..1.
    private double _needle;

    public VUMeter()
    {
        // It only draws, so clicks reach the clip lamp beneath it.
        IsHitTestVisible = false;
        SetResourceReference(ScaleBrushProperty, "Muted");
        SetResourceReference(NeedleBrushProperty, "Text");
        SetResourceReference(RedBrushProperty, "MeterRed");
        _tick = Tick;
        Loaded += (_, _) => Follow();
        Unloaded += (_, _) => MeterClock.Unsubscribe(_tick);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new MeterPeer(this, "VU level", () => MeterText.Spoken(Level));

    /// <summary>The arc's share, 0..1, where a VU reading sits: −20 VU at 0.07, 0 VU at 0.71.</summary>
    private static double Position(double vu) => Math.Pow(10, (vu - Headroom) / 20);

    private static double Target(double level) => double.IsNaN(level) ? 0 : Math.Clamp(level, 0, 1);

    private void Follow()
    {
        if (IsLoaded && Math.Abs(Target(Level) - _needle) > Settled) MeterClock.Subscribe(_tick);
    }

    private void Tick()
    {
        double target = Target(Level);
        _needle += (target - _needle) * Ballistic;
        if (Math.Abs(target - _needle) <= Settled)
        {
            _needle = target;
            MeterClock.Unsubscribe(_tick);
        }
        InvalidateVisual();
    }

    /// <summary>A dial about half as tall as it is wide, taking whatever width it is given.</summary>
    protected override Size MeasureOverride(Size available)
        => new(double.IsInfinity(available.Width) ? 120 : available.Width, 64);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        // Below this size the scale can't be read, so nothing is drawn.
        if (w < 40 || h < 30) return;

        // The pivot sits at the bottom centre; the radius is the largest that keeps the arc's ends
        // inside the sides and its top inside the top edge.
        var pivot = new Point(w / 2, h - 2);
        double radius = Math.Min((w / 2 - 4) / Math.Sin(Sweep * Math.PI / 180), h - 6);
        Point At(double position, double r)
        {
            double a = (position * 2 - 1) * Sweep * Math.PI / 180;
            return new Point(pivot.X + r * Math.Sin(a), pivot.Y - r * Math.Cos(a));
        }
        void Arc(Pen pen, double from, double to)
        {
            var arc = new StreamGeometry();
            using (var g = arc.Open())
            {
                g.BeginFigure(At(from, radius), false, false);
                g.ArcTo(At(to, radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            }
            arc.Freeze();
            dc.DrawGeometry(null, pen, arc);
        }

        var scale = new Pen(ScaleBrush, 1);
        var red = new Pen(RedBrush, 3);
        Arc(scale, 0, Position(0));
        Arc(red, Position(0), 1);

        // Text is shaped for this element's DPI so it renders crisply.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(TryFindResource("MonoFont") is FontFamily f ? f : new FontFamily("Consolas"),
                                    FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        for (int i = 0; i < Marks.Length; i++)
        {
            double p = Position(Marks[i]);
            Brush brush = Marks[i] > 0 ? RedBrush : ScaleBrush;
            dc.DrawLine(Marks[i] > 0 ? new Pen(RedBrush, 1) : scale, At(p, radius - 5), At(p, radius));
            if (Labels[i].Length == 0) continue;
            // Labels sit inside the arc, centred under their ticks.
            var text = new FormattedText(Labels[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                                         typeface, 9, brush, dpi);
            var spot = At(p, radius - 13);
            dc.DrawText(text, new Point(spot.X - text.Width / 2, spot.Y - text.Height / 2));
        }

        dc.DrawLine(new Pen(NeedleBrush, 1.5), pivot, At(_needle, radius + 1));
    }
}
