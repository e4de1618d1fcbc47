using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelleRix.Win.UI;

/// <summary>
/// A segmented LED level display, one column per channel. Below -48 dBFS no segment lights.
///
/// <see cref="Left"/>/<see cref="Right"/> are the instantaneous sample peaks and drive the segments.
/// </summary>
public sealed class StereoMeter : FrameworkElement
{
    public static readonly DependencyProperty LeftProperty =
        DependencyProperty.Register(nameof(Left), typeof(double), typeof(StereoMeter),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RightProperty =
        DependencyProperty.Register(nameof(Right), typeof(double), typeof(StereoMeter),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    // The brushes follow the theme through resource references; the defaults apply only
    // when no theme resource is found.
    public static readonly DependencyProperty GreenBrushProperty =
        DependencyProperty.Register(nameof(GreenBrush), typeof(Brush), typeof(StereoMeter),
            new FrameworkPropertyMetadata(Brushes.Green, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty AmberBrushProperty =
        DependencyProperty.Register(nameof(AmberBrush), typeof(Brush), typeof(StereoMeter),
            new FrameworkPropertyMetadata(Brushes.Orange, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RedBrushProperty =
        DependencyProperty.Register(nameof(RedBrush), typeof(Brush), typeof(StereoMeter),
            new FrameworkPropertyMetadata(Brushes.Red, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Instantaneous sample peak, left. Linear 0..1. Drives the segments.</summary>
    public double Left { get => (double)GetValue(LeftProperty); set => SetValue(LeftProperty, value); }
    /// <summary>Instantaneous sample peak, right. Linear 0..1. Drives the segments.</summary>
    public double Right { get => (double)GetValue(RightProperty); set => SetValue(RightProperty, value); }

    public Brush GreenBrush { get => (Brush)GetValue(GreenBrushProperty); set => SetValue(GreenBrushProperty, value); }
    public Brush AmberBrush { get => (Brush)GetValue(AmberBrushProperty); set => SetValue(AmberBrushProperty, value); }
    public Brush RedBrush { get => (Brush)GetValue(RedBrushProperty); set => SetValue(RedBrushProperty, value); }

    private const int Segments = 12;
    // Segment floors are spread evenly from FloorDb up to 0 dBFS.
    private const double FloorDb = -48;
    private const double Pad = 3;
    private const double Gap = 2;

    // One frozen edge pen per colour, shared across instances and never mutated.
    private static readonly Dictionary<Color, Pen> Edges = new();

    public StereoMeter()
    {
        SetResourceReference(GreenBrushProperty, "MeterGreen");
        SetResourceReference(AmberBrushProperty, "MeterAmber");
        SetResourceReference(RedBrushProperty, "MeterRed");
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new MeterPeer(this, "Level, left and right",
            () => "left " + MeterText.Spoken(Left) + ", right " + MeterText.Spoken(Right));

    /// <summary>
    /// Zero, negative and NaN map to -120, which is below FloorDb, so nothing lights. For example,
    /// 0.5 gives about -6.02 dB.
    /// </summary>
    public static double Db(double level) => level <= 0 || double.IsNaN(level) ? -120 : 20 * Math.Log10(level);

    /// <summary>
    /// Band of segment i: 11 is red, 9 and 10 are amber, and 0 to 8 are green.
    /// </summary>
    private static int Band(int i) => i >= Segments - 1 ? 2 : i >= Segments - 3 ? 1 : 0;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        // Below this size the twelve segments do not fit, so nothing is drawn.
        if (w < 10 || h < 40) return;

        // Example: with h = 200, each cell is (200 - 6 - 22) / 12 ≈ 14.3 px tall.
        var cell = (h - Pad * 2 - Gap * (Segments - 1)) / Segments;
        // There are two columns with one gap between them.
        var col = (w - Pad * 2 - Gap) / 2;
        double[] db = { Db(Left), Db(Right) };

        // Floors step by 48/11 ≈ 4.36 dB: segment 0 at -48, 9 at about -8.7, 10 at about -4.4, and
        // 11 at 0. So red lights only at full scale.
        for (int i = 0; i < Segments; i++)
        {
            // segment i is lit by anything at or above its floor
            double floor = FloorDb + (FloorDb * -1) / (Segments - 1) * i;
            // Rows are flipped so segment 0 sits at the bottom.
            double y = Pad + (Segments - 1 - i) * (cell + Gap);
            Brush colour = Band(i) == 2 ? RedBrush : Band(i) == 1 ? AmberBrush : GreenBrush;

            for (int ch = 0; ch < 2; ch++)
            {
                double x = Pad + ch * (col + Gap);
                var rect = new Rect(x, y, col, cell);

                if (db[ch] >= floor)
                {
                    dc.DrawRoundedRectangle(colour, EdgePen(colour), rect, 1, 1);
                }
                // the off segments are drawn faint so the scale still reads as segments
                // when nothing is above the floor
                else
                {
                    // Every PushOpacity needs its Pop, or the opacity leaks into every later draw.
                    dc.PushOpacity(0.2);
                    dc.DrawRoundedRectangle(colour, null, rect, 1, 1);
                    dc.Pop();
                }
            }
        }
    }

    /// <summary>A frozen 1px pen per LED colour, a darker shade of the fill; null for non-solid brushes.</summary>
    private static Pen? EdgePen(Brush colour)
    {
        // Gradient and other non-solid brushes are drawn without an edge.
        if (colour is not SolidColorBrush s) return null;

        // The cache is keyed by colour, so a theme switch to a new colour adds a new pen instead
        // of altering a shared one.
        var key = s.Color;
        if (Edges.TryGetValue(key, out var cached)) return cached;

        // Each channel is scaled to 60%, so 255 becomes 153. FromRgb makes the edge opaque
        // whatever the fill's alpha.
        var pen = new Pen(new SolidColorBrush(Color.FromRgb((byte)(key.R * 0.6), (byte)(key.G * 0.6), (byte)(key.B * 0.6))), 1);
        // Freezing makes the pen immutable, which is what lets every meter share it.
        pen.Freeze();
        Edges[key] = pen;
        return pen;
    }
}

/// <summary>
/// One shared 33 ms dispatcher timer for every meter.
/// </summary>
internal static class MeterClock
{
    private static DispatcherTimer? _timer;
    private static readonly List<Action> Subscribers = new();

    public static void Subscribe(Action tick)
    {
        // Delegates compare by method and target, so subscribing the same handler twice leaves one
        // entry.
        if (Subscribers.Contains(tick)) return;

        Subscribers.Add(tick);
        // The timer is created once, and the Tick handler is attached only then. It runs on the
        // dispatcher of the thread that first subscribes.
        if (_timer == null)
        {
            // 33 ms gives about 30 ticks a second.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += (_, _) => Fire();
        }
        // This restarts the timer after the last unsubscribe stopped it.
        if (!_timer.IsEnabled) _timer.Start();
    }

    public static void Unsubscribe(Action tick)
    {
        Subscribers.Remove(tick);
        // The timer is stopped but kept, so a later Subscribe reuses it.
        if (Subscribers.Count == 0) _timer?.Stop();
    }

    private static void Fire()
    {
        // Count down, and re-check the bounds each step, so a subscriber that
        // unsubscribes mid-fire does not break the loop.
        for (int i = Subscribers.Count - 1; i >= 0; i--)
        {
            if (i < Subscribers.Count) Subscribers[i]();
        }
    }
}

/// <summary>What a meter says to a screen reader.</summary>
internal static class MeterText
{
    /// <summary>Spoken form of a linear level: whole dBFS, or "silent" at or below -60 dBFS.</summary>
    public static string Spoken(double level)
    {
        if (double.IsNaN(level) || level <= 0) return "silent";
        double db = 20 * Math.Log10(level);
        if (db <= -60) return "silent";
        // Invariant culture keeps the digits the same in every locale. The sign is added
        // separately as a Unicode minus.
        var n = Math.Abs(db).ToString("F0", CultureInfo.InvariantCulture);
        // Between -0.5 and 0 dB the value rounds to "0" and gets no minus. For example, 0.5 gives
        // "−6 dBFS".
        return (db < -0.5 ? "−" : "") + n + " dBFS";
    }
}

/// <summary>A meter speaks its level as a read-only value, saying "silent" where the scale stops
/// rather than a percentage.</summary>
internal sealed class MeterPeer : FrameworkElementAutomationPeer, IValueProvider
{
    private readonly string _name;
    private readonly Func<string> _text;

    public MeterPeer(FrameworkElement owner, string name, Func<string> text) : base(owner)
    {
        _name = name;
        _text = text;
    }

    protected override string GetClassNameCore() => "Meter";
    /// <summary>
    /// The control type is Custom, so the class name "Meter" is what describes it.
    /// </summary>
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;

    // An owner's own AutomationProperties.Name wins.
    protected override string GetNameCore()
        => string.IsNullOrEmpty(AutomationProperties.GetName(Owner)) ? _name
           : AutomationProperties.GetName(Owner);

    /// <summary>
    /// This peer answers the Value pattern itself, and every other pattern goes to the base.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.Value ? this : base.GetPattern(patternInterface);

    /// <summary>
    /// The text is built on each read, so it always reports the current level.
    /// </summary>
    string IValueProvider.Value => _text();
    bool IValueProvider.IsReadOnly => true;
    /// <summary>
    /// The value is read-only, so any attempt to set it is refused.
    /// </summary>
    void IValueProvider.SetValue(string value) => throw new ElementNotEnabledException();
}
