/*
 * Renders one of four animated player illustrations (gramophone, cassette deck, CD player, laser
 * disc player) as a WPF element drawn in a fixed 380×300 design space with extra room above for
 * rising notes. Show stores a cleaned-up snapshot of style, time, level, play state and tape label
 * and asks WPF to re-render. OnRender then scales and centres the design space to the element's
 * size and dispatches by style, with any unmatched style drawn as the gramophone. Nearly every
 * brush, pen and geometry is built once as a frozen static, so a frame creates only transforms
 * and, through the TextSlot caches, reshapes text only when its string or DPI changes. Motion
 * values come from PlayerArt, fed with the stored time, level and play flag.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI;

/// <summary>
/// Draws the pop-up player artwork for the selected player style, animated by playback
/// time, level and play state.
/// </summary>
public sealed class PlayerCanvas : FrameworkElement
{
    /// <summary>
    /// All drawing coordinates use this space; TopOverhang adds 70 units above y = 0, where the
    /// horn tip (y = -5) and the rising notes (down to y = -70) are drawn, so the fitted height is
    /// 370.
    /// </summary>
    private const double DesignWidth = 380.0, DesignHeight = 300.0, TopOverhang = 70.0;
    /// <summary>
    /// Each wedge spans 360 / 24 = 15 degrees of the unit circle.
    /// </summary>
    private const int WedgeCount = 24;
    private const double OverlayStrength = 0.5;

    /// <summary>
    /// Written only by Show and read by OnRender and the Draw methods, so a frame sees one
    /// consistent snapshot.
    /// </summary>
    private PlayerStyle _device;
    private double _time, _level;
    private bool _playing;
    private string _tapeLabel = "No tape";
    /// <summary>
    /// One cache per note, because the notes differ in glyph and size and would invalidate a shared
    /// slot on every frame.
    /// </summary>
    private readonly TextSlot[] _noteText = { new(), new(), new() };
    /// <summary>
    /// Each text site owns its slot; a slot compares only string and DPI, so sharing one between
    /// sites would reshape text each frame.
    /// </summary>
    private readonly TextSlot _labelText = new(), _vuLeftText = new(), _vuRightText = new();
    private readonly TextSlot _cdText = new(), _laserText = new();

    /// <summary>
    /// Replaces the whole drawing state and schedules a render; nothing is drawn until WPF calls
    /// OnRender.
    /// </summary>
    public void Show(PlayerStyle device, double time, double level, bool playing, string tapeLabel)
    {
        // A decode can carry NaN; it must not corrupt a needle angle.
        _device = device;
        _time = double.IsFinite(time) ? time : 0;
        // Keeps level in 0..1 for the PlayerArt helpers: 1.4 becomes 1, -0.2 becomes 0 and NaN
        // becomes 0.
        _level = double.IsFinite(level) ? Math.Clamp(level, 0, 1) : 0;
        _playing = playing;
        // A null or empty label is replaced, so the cassette never shows a blank label strip.
        _tapeLabel = string.IsNullOrEmpty(tapeLabel) ? "No tape" : tapeLabel;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth, height = ActualHeight;
        // Before layout the size is zero, which would give a zero scale and a degenerate
        // transform.
        if (width <= 0 || height <= 0)
            return;
        // Uniform fit of the 380×370 area; for a 760×370 element, scale = min(2, 1) = 1, x offset
        // = (760 - 380) / 2 = 190 and y offset = 0 + 70, so design y = 0 sits 70 pixels down,
        // leaving the overhang visible.
        double scale = Math.Min(width / DesignWidth, height / (DesignHeight + TopOverhang));
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale,
            (width - DesignWidth * scale) / 2, (height - (DesignHeight + TopOverhang) * scale) / 2 + TopOverhang * scale));
        // Passed to every FormattedText so glyphs are shaped for the monitor's DPI; it also keys
        // the TextSlot caches.
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        switch (_device)
        {
            case PlayerStyle.Cassette: DrawCassette(dc, dip); break;
            case PlayerStyle.CD: DrawCd(dc, dip); break;
            case PlayerStyle.LaserDisc: DrawLaser(dc, dip); break;
            default: DrawGramophone(dc, dip); break;
        }
        // Balances the PushTransform above; each Draw method pops everything it pushes.
        dc.Pop();
    }

    /// <summary>
    /// Freezing makes the object read-only, so static instances can be shared across frames without
    /// WPF change tracking.
    /// </summary>
    private static T Frozen<T>(T item) where T : Freezable
    {
        item.Freeze();
        return item;
    }

    /// <summary>
    /// Maps 0..1 to a byte with clamping and rounding; 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    private static byte B(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255.0);
    /// <summary>
    /// Takes red, green, blue, then alpha (default opaque), unlike Color.FromArgb, which takes
    /// alpha first.
    /// </summary>
    private static Color Rgb(double r, double g, double b, double a = 1) => Color.FromArgb(B(a), B(r), B(g), B(b));
    private static SolidColorBrush Solid(Color c) => Frozen(new SolidColorBrush(c));
    private static Point P(double x, double y) => new(x, y);

    /// <summary>
    /// Spreads stops evenly from 0 to 1: three colours sit at 0, 0.5 and 1; a single colour sits at
    /// 0.
    /// </summary>
    private static GradientStopCollection Stops(Color[] colors)
    {
        GradientStopCollection stops = new();
        for (int i = 0; i < colors.Length; i++)
            stops.Add(new GradientStop(colors[i], colors.Length < 2 ? 0 : (double)i / (colors.Length - 1)));
        return stops;
    }

    /// <summary>
    /// Runs from top to bottom of whatever shape it fills, because the default mapping is relative
    /// to that shape's bounding box.
    /// </summary>
    private static LinearGradientBrush TopDown(params Color[] colors) => Frozen(new LinearGradientBrush(Stops(colors), new Point(0, 0), new Point(0, 1)));

    /// <summary>
    /// Joins are rounded for every pen; end caps are rounded only when asked.
    /// </summary>
    private static Pen MakePen(Brush brush, double width, bool round)
    {
        Pen pen = new(brush, width) { LineJoin = PenLineJoin.Round };
        if (round)
        {
            pen.StartLineCap = PenLineCap.Round;
            pen.EndLineCap = PenLineCap.Round;
        }
        return Frozen(pen);
    }

    /// <summary>
    /// Scales a shape built around the origin and moves it to (x, y); with the unit wedges, the
    /// scale becomes the drawn radius.
    /// </summary>
    private static Transform Place(double scale, double x, double y) => Frozen(new MatrixTransform(scale, 0, 0, scale, x, y));

    /// <summary>
    /// Draws the shadow only: the shape moved down by Drop, widened by the Halo stroke and filled
    /// with Ink; callers then draw the real shape over it, so just the offset edge and halo stay
    /// visible.
    /// </summary>
    private static void ShadeRect(DrawingContext dc, Shade s, Rect r, double radius)
    {
        dc.PushTransform(s.Drop);
        dc.DrawRoundedRectangle(null, s.Halo, r, radius, radius);
        dc.DrawRoundedRectangle(s.Ink, null, r, radius, radius);
        dc.Pop();
    }

    private static void ShadeEllipse(DrawingContext dc, Shade s, Point c, double r)
    {
        dc.PushTransform(s.Drop);
        dc.DrawEllipse(null, s.Halo, c, r, r);
        dc.DrawEllipse(s.Ink, null, c, r, r);
        dc.Pop();
    }

    private static void ShadeGeometry(DrawingContext dc, Shade s, Geometry g)
    {
        dc.PushTransform(s.Drop);
        dc.DrawGeometry(null, s.Halo, g);
        dc.DrawGeometry(s.Ink, null, g);
        dc.Pop();
    }

    /// <summary>
    /// Four copies offset by 1.5 units left, right, up and down at reduced opacity form a soft
    /// halo; callers draw the sharp text on top afterwards.
    /// </summary>
    private static void Glow(DrawingContext dc, FormattedText text, Point at, double opacity)
    {
        dc.PushOpacity(opacity);
        dc.DrawText(text, new Point(at.X - 1.5, at.Y));
        dc.DrawText(text, new Point(at.X + 1.5, at.Y));
        dc.DrawText(text, new Point(at.X, at.Y - 1.5));
        dc.DrawText(text, new Point(at.X, at.Y + 1.5));
        dc.Pop();
    }

    // One wedge per colour step: each wedge takes the blend of its neighbouring stops.
    private static Geometry[] MakeWedges()
    {
        // Each wedge is a closed slice of the unit circle from angle a to b, so wedge 0 covers 0
        // to 15 degrees; with y pointing down, the clockwise arc follows the growing angle.
        var wedges = new Geometry[WedgeCount];
        for (int i = 0; i < WedgeCount; i++)
        {
            double a = 2 * Math.PI * i / WedgeCount, b = 2 * Math.PI * (i + 1) / WedgeCount;
            StreamGeometry stream = new();
            using (var context = stream.Open())
            {
                context.BeginFigure(P(0, 0), true, true);
                context.LineTo(P(Math.Cos(a), Math.Sin(a)), false, false);
                context.ArcTo(P(Math.Cos(b), Math.Sin(b)), new Size(1, 1), 0, false, SweepDirection.Clockwise, false, false);
            }
            wedges[i] = Frozen(stream);
        }
        return wedges;
    }

    /// <summary>
    /// Linear blend of one channel: a = 0, b = 200, f = 0.25 gives 50.
    /// </summary>
    private static byte Mix(byte a, byte b, double f) => (byte)Math.Round(a + (b - a) * f);

    /// <summary>
    /// Needs at least two colours, since j + 1 must index a colour; both callers pass five or
    /// eight.
    /// </summary>
    private static Brush[] WedgeInks(Color[] colors)
    {
        var inks = new Brush[WedgeCount];
        for (int i = 0; i < WedgeCount; i++)
        {
            // Samples the gradient at the wedge's middle: with five colours, wedge 0 gives t = 0.5
            // / 24 × 4 ≈ 0.083 (j = 0) and wedge 23 gives t ≈ 3.917 (j = 3, f ≈ 0.917).
            double t = (i + 0.5) / WedgeCount * (colors.Length - 1);
            // Keeps j + 1 inside the array even if t reaches the last index.
            int j = Math.Min((int)t, colors.Length - 2);
            double f = t - j;
            Color a = colors[j], b = colors[j + 1];
            inks[i] = Solid(Color.FromArgb(Mix(a.A, b.A, f), Mix(a.R, b.R, f), Mix(a.G, b.G, f), Mix(a.B, b.B, f)));
        }
        return inks;
    }

    /// <summary>
    /// Fills the wedges with no pen, so neighbouring slices meet without outlines; place must put
    /// the unit circle at the intended centre and radius.
    /// </summary>
    private static void DrawWedges(DrawingContext dc, Transform place, Brush[] inks)
    {
        dc.PushTransform(place);
        for (int i = 0; i < WedgeCount; i++)
            dc.DrawGeometry(inks[i], null, UnitWedges[i]);
        dc.Pop();
    }

    /// <summary>
    /// Static initializers run top to bottom, so any static initializer that reads UnitWedges must
    /// come after this line; the draw methods read it only at render time.
    /// </summary>
    private static readonly Geometry[] UnitWedges = MakeWedges();

    // Shaping text per frame is costly, so each slot keeps its last formatted text until
    // the string or the pixel scale changes.
    private sealed class TextSlot
    {
        private string? _text;
        private double _dip;
        private FormattedText? _formatted;

        public FormattedText Get(string text, double dip, Typeface face, double size, Brush ink, double maxWidth)
        {
            // Only string and DPI are compared, so each slot must always be used with the same
            // typeface, size, brush and width limit, or stale text is returned.
            if (_formatted is not null && _dip == dip && string.Equals(_text, text, StringComparison.Ordinal))
                return _formatted;
            FormattedText formatted = new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, ink, dip);
            // A positive width limit gives a single centred line cut with an ellipsis; zero leaves
            // the text at its natural width.
            if (maxWidth > 0)
            {
                formatted.MaxTextWidth = maxWidth;
                formatted.MaxLineCount = 1;
                formatted.Trimming = TextTrimming.CharacterEllipsis;
                formatted.TextAlignment = TextAlignment.Center;
            }
            _formatted = formatted;
            _text = text;
            _dip = dip;
            return formatted;
        }
    }

    /// <summary>
    /// Shadow recipe: alpha sets ink opacity (60% of it) and halo opacity (35% of it), radius is
    /// the halo pen width, and dy is the downward drop; KeyUpShade's 0.45 gives ink alpha 0.27,
    /// stored as byte 69.
    /// </summary>
    private sealed class Shade
    {
        public Brush Ink { get; }
        public Pen Halo { get; }
        public Transform Drop { get; }

        public Shade(double alpha, double radius, double dy)
        {
            Ink = Solid(Rgb(0, 0, 0, alpha * 0.6));
            Halo = MakePen(Solid(Rgb(0, 0, 0, alpha * 0.35)), radius, false);
            Drop = Frozen(new TranslateTransform(0, dy));
        }
    }

    /// <summary>
    /// The member order must match the Glyphs array, because DrawKey indexes it with (int)glyph.
    /// </summary>
    private enum Glyph
    {
        Play,
        Pause,
        Backward,
        Forward,
        Eject,
        BackwardEnd,
    }

    /// <summary>
    /// Each call adds one filled, closed polygon figure to the open stream, so several calls build
    /// a multi-part glyph; points must not be empty.
    /// </summary>
    private static void Poly(System.Windows.Media.StreamGeometryContext c, params Point[] points)
    {
        c.BeginFigure(points[0], true, true);
        for (int i = 1; i < points.Length; i++)
            c.LineTo(points[i], false, false);
    }

    /// <summary>
    /// Glyphs fit roughly within ±7 units of the origin, so they sit centred on the 48×26 key face;
    /// the default case builds BackwardEnd as a bar plus a left-pointing triangle.
    /// </summary>
    private static Geometry MakeGlyph(Glyph glyph)
    {
        StreamGeometry stream = new();
        using (var c = stream.Open())
        {
            switch (glyph)
            {
                case Glyph.Play: Poly(c, P(-4, -5.5), P(5, 0), P(-4, 5.5)); break;
                case Glyph.Pause: Poly(c, P(-4.5, -5.5), P(-1.5, -5.5), P(-1.5, 5.5), P(-4.5, 5.5));
                    Poly(c, P(1.5, -5.5), P(4.5, -5.5), P(4.5, 5.5), P(1.5, 5.5)); break;
                case Glyph.Backward: Poly(c, P(-7, 0), P(0, -4.5), P(0, 4.5)); Poly(c, P(0, 0), P(7, -4.5), P(7, 4.5)); break;
                case Glyph.Forward: Poly(c, P(7, 0), P(0, -4.5), P(0, 4.5)); Poly(c, P(0, 0), P(-7, -4.5), P(-7, 4.5)); break;
                case Glyph.Eject: Poly(c, P(0, -5.5), P(5.5, 1), P(-5.5, 1)); Poly(c, P(-5.5, 3), P(5.5, 3), P(5.5, 5.5), P(-5.5, 5.5)); break;
                default: Poly(c, P(-6, -5), P(-4, -5), P(-4, 5), P(-6, 5)); Poly(c, P(-4, 0), P(5, -5), P(5, 5)); break;
            }
        }
        return Frozen(stream);
    }

    /// <summary>
    /// Centred on the origin so DrawKey can place the key by its centre.
    /// </summary>
    private static readonly Rect KeyBox = new(-24, -13, 48, 26);
    private static readonly Brush KeyFace = TopDown(Rgb(0.92, 0.92, 0.94), Rgb(0.70, 0.70, 0.73));
    private static readonly Brush GlyphInk = Solid(Rgb(0.20, 0.20, 0.22));
    private static readonly Shade KeyUpShade = new(0.45, 2, 3);
    private static readonly Shade KeyDownShade = new(0.10, 2, 1);
    private static readonly Geometry[] Glyphs = { MakeGlyph(Glyph.Play), MakeGlyph(Glyph.Pause), MakeGlyph(Glyph.Backward), MakeGlyph(Glyph.Forward), MakeGlyph(Glyph.Eject), MakeGlyph(Glyph.BackwardEnd) };

    private static void DrawKey(DrawingContext dc, double cx, double cy, Glyph glyph, bool down)
    {
        // A pressed key sinks 3 units and switches to the shallower, lighter shade, so the face
        // appears pushed in.
        dc.PushTransform(new TranslateTransform(cx, down ? cy + 3 : cy));
        ShadeRect(dc, down ? KeyDownShade : KeyUpShade, KeyBox, 4);
        dc.DrawRoundedRectangle(KeyFace, null, KeyBox, 4, 4);
        dc.DrawGeometry(GlyphInk, null, Glyphs[(int)glyph]);
        dc.Pop();
    }

    /// <summary>
    /// Must stay above Brass and ArmPen, whose initializers read it; otherwise it would still be
    /// null when they run.
    /// </summary>
    private static readonly Color[] BrassColors = { Rgb(1.00, 0.86, 0.48), Rgb(0.80, 0.58, 0.20), Rgb(0.48, 0.30, 0.08) };
    private static readonly Brush Brass = TopDown(BrassColors);
    private static readonly Brush Walnut = TopDown(Rgb(0.42, 0.24, 0.12), Rgb(0.22, 0.11, 0.05));

    // A concave throat flowing through the flare into a convex tip.
    private static Geometry MakeHorn()
    {
        // The outline runs from the throat base at (130, 185) up a concave curve to the flare tip,
        // across the mouth to (360, 80.5), then down a second curve back to (144, 185), closing
        // into one filled shape.
        StreamGeometry stream = new();
        using (var c = stream.Open())
        {
            c.BeginFigure(P(130, 185), true, true);
            c.QuadraticBezierTo(P(153, 42.5), P(256.5, -5), true, false);
            c.LineTo(P(360, 80.5), true, false);
            c.QuadraticBezierTo(P(210.5, 99.5), P(144, 185), true, false);
        }
        return Frozen(stream);
    }

    private static readonly Geometry HornShape = MakeHorn();
    private static readonly Shade HornShade = new(0.5, 8, 8);

    /// <summary>
    /// Absolute mapping places the gradient in the mouth's own coordinates set by MouthPlace; its
    /// radius of 60 covers the 57.5×19 mouth ellipse, from near-black at the centre to brown at the
    /// rim.
    /// </summary>
    private static Brush MakeMouthInk()
    {
        GradientStopCollection stops = new();
        stops.Add(new GradientStop(Rgb(0, 0, 0, 0.85), 0.03333333333333333));
        stops.Add(new GradientStop(Rgb(0.4, 0.25, 0.06, 1), 1));
        return Frozen(new RadialGradientBrush(stops) { MappingMode = BrushMappingMode.Absolute, Center = P(0, 0), GradientOrigin = P(0, 0), RadiusX = 60, RadiusY = 60 });
    }

    private static readonly Brush MouthInk = MakeMouthInk();
    /// <summary>
    /// Rotates the mouth ellipse by a fixed angle in radians and moves its centre to (309.4, 36.8)
    /// on the flare.
    /// </summary>
    private static readonly Transform MouthPlace = Frozen(new MatrixTransform(Math.Cos(0.6632251157578452), Math.Sin(0.6632251157578452),
        -Math.Sin(0.6632251157578452), Math.Cos(0.6632251157578452), 309.4, 36.8));

    private static readonly Brush NoteInk = Solid(Rgb(1.00, 0.86, 0.48));
    private static readonly Typeface NoteFace = new(new FontFamily("Segoe UI Symbol"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    private static readonly Rect CabinetBox = new(75, 205, 230, 80);
    private static readonly Shade CabinetShade = new(0.6, 10, 10);
    private static readonly Pen CabinetEdge = MakePen(Solid(Rgb(0.85, 0.65, 0.3, 0.7)), 2, false);
    private static readonly Brush CrankKnob = Solid(Rgb(0.25, 0.12, 0.05));
    private static readonly Point RecordCentre = new(190, 200);
    /// <summary>
    /// Squashes height to 34% about the record centre, so the 100-unit disc draws 100 wide by 34
    /// high, as if seen at an angle.
    /// </summary>
    private static readonly Transform RecordTilt = Frozen(new ScaleTransform(1, 0.34, 190, 200));
    private static readonly Brush RecordBlack = Solid(Rgb(0.06, 0.06, 0.07));

    /// <summary>
    /// Nine concentric rings with radii 90, 81, …, 18, all centred on the record.
    /// </summary>
    private static Geometry MakeGrooves()
    {
        GeometryGroup group = new();
        for (int i = 0; i < 9; i++)
            group.Children.Add(new EllipseGeometry(RecordCentre, 90 - 9 * i, 90 - 9 * i));
        return Frozen(group);
    }

    private static readonly Geometry Grooves = MakeGrooves();
    private static readonly Pen GroovePen = MakePen(Solid(Rgb(1, 1, 1, 0.07)), 1, false);
    private static readonly Brush LabelRed = Solid(Rgb(0.72, 0.15, 0.12));
    /// <summary>
    /// Unit wedges scaled to radius 100 at the record centre, matching the disc.
    /// </summary>
    private static readonly Transform SheenPlace = Place(100, 190, 200);
    /// <summary>
    /// Transparent stops alternate with faint white, giving two soft highlight sweeps; the sheen is
    /// drawn outside the spin rotation, so it stays still while the label turns.
    /// </summary>
    private static readonly Brush[] SheenInks = WedgeInks(new[] { Rgb(1, 1, 1, 0), Rgb(1, 1, 1, 0.18), Rgb(1, 1, 1, 0), Rgb(1, 1, 1, 0.12), Rgb(1, 1, 1, 0) });

    private static Geometry MakeArm()
    {
        StreamGeometry stream = new();
        using (var c = stream.Open())
        {
            // An open, unfilled curve from the arm pivot at (280, 150) to the needle head at (232,
            // 196); it is drawn with ArmPen only.
            c.BeginFigure(P(280, 150), false, false);
            c.QuadraticBezierTo(P(272, 186), P(232, 196), true, false);
        }
        return Frozen(stream);
    }

    private static readonly Geometry ArmPath = MakeArm();
    // The gradient pins to the design's y, measured from the origin, not to the arm's own
    // bounding box.
    private static readonly Pen ArmPen = MakePen(Frozen(new LinearGradientBrush(Stops(BrassColors), P(0, 0), P(0, DesignHeight)) { MappingMode = BrushMappingMode.Absolute }), 5, true);
    private static readonly Brush NeedleHeadInk = Solid(Rgb(0.85, 0.70, 0.40));

    /// <summary>
    /// Painter's order matters: horn, notes, cabinet, record, then arm, each later piece covering
    /// the earlier ones.
    /// </summary>
    private void DrawGramophone(DrawingContext dc, double dip)
    {
        double pulse = PlayerArt.HornPulse(_level);
        // Scaling about the throat base (130, 185) keeps the horn's foot fixed while the flare
        // grows and shrinks with the level.
        dc.PushTransform(new ScaleTransform(pulse, pulse, 130, 185));
        ShadeGeometry(dc, HornShade, HornShape);
        dc.DrawGeometry(Brass, null, HornShape);
        dc.PushTransform(MouthPlace);
        dc.DrawEllipse(MouthInk, null, P(0, 0), 57.5, 19);
        dc.Pop();
        dc.Pop();

        if (_playing)
        {
            for (int i = 0; i < 3; i++)
            {
                // As phase moves from 0 to 1, note i moves from (340 + 8i, 0) to (380 + 8i, -70)
                // while its opacity falls from 1 to 0.
                double phase = PlayerArt.NotePhase(_time, i);
                // The middle note uses the double-note symbol; sizes are 18, 22 and 26.
                var text = _noteText[i].Get(i == 1 ? "♫" : "♪", dip, NoteFace, 18 + i * 4, NoteInk, 0);
                double x = 340 + phase * 40 + i * 8, y = -phase * TopOverhang;
                dc.PushOpacity(1 - phase);
                // Offsets by half the text size so (x, y) is the glyph's centre.
                dc.DrawText(text, new Point(x - text.Width / 2, y - text.Height / 2));
                dc.Pop();
            }
        }

        ShadeRect(dc, CabinetShade, CabinetBox, 8);
        dc.DrawRoundedRectangle(Walnut, null, CabinetBox, 8, 8);
        dc.DrawRoundedRectangle(null, CabinetEdge, new Rect(76, 206, 228, 78), 7, 7);
        dc.DrawRoundedRectangle(Brass, null, new Rect(305, 242, 34, 6), 3, 3);
        dc.DrawEllipse(CrankKnob, null, P(340, 245), 6, 6);

        // Everything until the matching Pop shares the tilt; only the label and spindle sit inside
        // the spin rotation, since concentric grooves would look the same rotated.
        dc.PushTransform(RecordTilt);
        dc.DrawEllipse(RecordBlack, null, RecordCentre, 100, 100);
        dc.DrawGeometry(null, GroovePen, Grooves);
        dc.PushTransform(new RotateTransform(PlayerArt.GramophoneSpin(_time, _playing), RecordCentre.X, RecordCentre.Y));
        dc.DrawEllipse(LabelRed, null, RecordCentre, 31, 31);
        dc.DrawEllipse(Brushes.Black, null, RecordCentre, 2.5, 2.5);
        dc.Pop();
        DrawWedges(dc, SheenPlace, SheenInks);
        dc.Pop();

        // The arm is drawn after the tilt is popped, so it lies on top of the record without being
        // squashed.
        dc.DrawGeometry(null, ArmPen, ArmPath);
        dc.DrawEllipse(NeedleHeadInk, null, P(232, 196), 5, 5);
    }

    private static readonly Brush ShellInk = TopDown(Rgb(0.16, 0.16, 0.18), Rgb(0.06, 0.06, 0.07));
    private static readonly Rect SheetBox = new(45, 19, 290, 160);
    private static readonly Brush SheetInk = Solid(Rgb(0.93, 0.88, 0.76));
    private static readonly Shade SheetShade = new(0.5, 4, 4);
    private static readonly Brush LabelPaper = Solid(Rgb(1, 1, 1, 0.85));
    private static readonly Brush LabelStripe = Solid(Rgb(0.9, 0.3, 0.2));
    private static readonly Brush LabelInk = Solid(Rgb(0.1, 0.15, 0.45));
    private static readonly Typeface LabelFace = new(new FontFamily("Segoe Print, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Brush TapeWindowInk = Solid(Rgb(0.15, 0.12, 0.1, 0.9));
    private static readonly Brush ReelTape = Solid(Rgb(0.3, 0.2, 0.14));
    private static readonly Brush ReelHub = Solid(Rgb(0.95, 0.95, 0.95));
    private static readonly Brush ToothInk = Solid(Rgb(0.3, 0.3, 0.3));

    private static Geometry MakeTeeth()
    {
        GeometryGroup group = new();
        // Six hub teeth, rotated in 60-degree steps, each spanning 3.5 to 12.5 units from the
        // centre, inside the 13-unit hub.
        for (int i = 0; i < 6; i++)
            group.Children.Add(new RectangleGeometry(new Rect(-1.5, -12.5, 3, 9), 1.5, 1.5) { Transform = new RotateTransform(i * 60) });
        return Frozen(group);
    }

    private static readonly Geometry ReelTeeth = MakeTeeth();
    /// <summary>
    /// Reel centres at 190 ± 53, symmetric about the design's middle.
    /// </summary>
    private static readonly Transform ReelLeft = Frozen(new TranslateTransform(137, 116));
    private static readonly Transform ReelRight = Frozen(new TranslateTransform(243, 116));
    private static readonly Brush VuFaceInk = Solid(Rgb(0.98, 0.90, 0.62));
    private static readonly Brush VuNeedleInk = Solid(Rgb(0.8, 0.1, 0.1));
    private static readonly Brush VuLegendInk = Solid(Rgb(0, 0, 0, 0.6));
    private static readonly Pen VuRim = MakePen(Solid(Rgb(0, 0, 0, 0.4)), 1, false);
    private static readonly Typeface VuLegendFace = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    /// <summary>
    /// These clips equal the VU face rectangles for cx = 126 (126 - 55 = 71) and cx = 254 (199);
    /// they must change with the cx values in DrawCassette.
    /// </summary>
    private static readonly Geometry VuClipLeft = Frozen(new RectangleGeometry(new Rect(71, 208, 110, 48), 5, 5));
    private static readonly Geometry VuClipRight = Frozen(new RectangleGeometry(new Rect(199, 208, 110, 48), 5, 5));

    /// <summary>
    /// Draws the shell, shadowed sheet, label, tape window, both reels, two VU meters and a row of
    /// five keys at y = 283, in that order.
    /// </summary>
    private void DrawCassette(DrawingContext dc, double dip)
    {
        dc.DrawRoundedRectangle(ShellInk, null, new Rect(30, 4, 320, 190), 10, 10);
        ShadeRect(dc, SheetShade, SheetBox, 6);
        dc.DrawRoundedRectangle(SheetInk, null, SheetBox, 6, 6);
        dc.DrawRectangle(LabelPaper, null, new Rect(65, 50, 250, 26));
        // A width limit of 250 keeps the label on one centred line across the 250-wide paper strip
        // at x = 65, with an ellipsis if it is too long.
        FormattedText label = _labelText.Get(_tapeLabel, dip, LabelFace, 17, LabelInk, 250);
        dc.DrawText(label, new Point(65, 63 - label.Height / 2));
        dc.DrawRectangle(LabelStripe, null, new Rect(65, 73, 250, 3));
        dc.DrawRoundedRectangle(TapeWindowInk, null, new Rect(90, 84, 200, 64), 14, 14);
        // One rotation is shared by both reels, so they turn together; it has no centre because
        // DrawReel pushes it after the reel's translation, making it rotate about the reel's own
        // origin.
        RotateTransform turn = new(PlayerArt.ReelSpin(_time, _playing));
        // Different tape radii (37 and 29) show more tape on the left spool.
        DrawReel(dc, ReelLeft, turn, 37);
        DrawReel(dc, ReelRight, turn, 29);

        double angle = PlayerArt.NeedleAngle(_level);
        DrawVu(dc, dip, 126, angle, _vuLeftText, "VU  L", VuClipLeft);
        // The right needle uses 96% of the left angle, so the meters do not move in exact
        // lockstep.
        DrawVu(dc, dip, 254, angle * 0.96, _vuRightText, "VU  R", VuClipRight);
        DrawKey(dc, 86, 283, Glyph.Backward, false);
        // Play draws pressed while playing and Pause draws pressed otherwise, so exactly one of
        // the two is down.
        DrawKey(dc, 138, 283, Glyph.Play, _playing);
        DrawKey(dc, 190, 283, Glyph.Pause, !_playing);
        DrawKey(dc, 242, 283, Glyph.Forward, false);
        DrawKey(dc, 294, 283, Glyph.Eject, false);
    }

    private static void DrawReel(DrawingContext dc, Transform place, RotateTransform turn, double tapeRadius)
    {
        dc.PushTransform(place);
        dc.PushTransform(turn);
        dc.DrawEllipse(ReelTape, null, P(0, 0), tapeRadius, tapeRadius);
        dc.DrawEllipse(ReelHub, null, P(0, 0), 13, 13);
        dc.DrawGeometry(ToothInk, null, ReelTeeth);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// The needle pivots at (cx, 256) on the face's bottom edge; its rectangle reaches from 19 to
    /// 57 units above the pivot, so its tip at y = 199 rises past the face top at 208, and the clip
    /// trims it.
    /// </summary>
    private static void DrawVu(DrawingContext dc, double dip, double cx, double angle, TextSlot slot, string legend, Geometry clip)
    {
        dc.PushClip(clip);
        dc.DrawRoundedRectangle(VuFaceInk, null, new Rect(cx - 55, 208, 110, 48), 5, 5);
        FormattedText text = slot.Get(legend, dip, VuLegendFace, 8, VuLegendInk, 0);
        // Centres the legend horizontally, with its bottom edge at y = 226.
        dc.DrawText(text, new Point(cx - text.Width / 2, 226 - text.Height));
        dc.PushTransform(new RotateTransform(angle, cx, 256));
        dc.DrawRoundedRectangle(VuNeedleInk, null, new Rect(cx - 1, 199, 2, 38), 1, 1);
        dc.Pop();
        dc.Pop();
        // Drawn after the clip is popped; the 0.5 inset keeps the 1-unit rim inside the face.
        dc.DrawRoundedRectangle(null, VuRim, new Rect(cx - 54.5, 208.5, 109, 47), 4.5, 4.5);
    }

    // The rainbow wedges carry an alpha and are drawn over the silver, which shows through.
    private static readonly Brush CdSilver = Silver(68), LaserSilver = Silver(105);
    /// <summary>
    /// The rainbow must share the disc's centre and radius: CD at (190, 95) with r = 68, laser disc
    /// at (190, 105) with r = 105.
    /// </summary>
    private static readonly Transform CdRainbowPlace = Place(68, 190, 95);
    private static readonly Transform LaserRainbowPlace = Place(105, 190, 105);

    /// <summary>
    /// Stop offsets are relative to the radius: for 68, the bright centre ends at 2/68 ≈ 0.029 and
    /// the darker band sits at 35/68 ≈ 0.515, halfway between 2 units and the rim.
    /// </summary>
    private static Brush Silver(double radius) => Frozen(new RadialGradientBrush(new GradientStopCollection { new GradientStop(Rgb(0.95, 0.95, 0.95), 2.0 / radius), new GradientStop(Rgb(0.72, 0.72, 0.72), (2.0 + (radius - 2.0) / 2) / radius), new GradientStop(Rgb(0.86, 0.86, 0.86), 1) }));

    private static readonly Brush TrayInk = Solid(Rgb(0.10, 0.10, 0.11));
    private static readonly Brush CdDeckInk = TopDown(Rgb(0.20, 0.20, 0.22), Rgb(0.07, 0.07, 0.08));
    private static readonly Brush Cyan = Solid(Rgb(0.35, 0.85, 1.00)), CyanDim = Solid(Rgb(0.35, 0.85, 1.00, 0.15));
    private static readonly Typeface CdFace = new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private static readonly Shade DiscShade = new(0.45, 6, 6);
    /// <summary>
    /// The first and last colours match, so wedge 23 blends back into wedge 0 without a visible
    /// seam.
    /// </summary>
    private static readonly Brush[] RainbowInks = WedgeInks(new[] { Rgb(1, 0.23, 0.19, 0.175), Rgb(1, 0.58, 0.00, 0.125), Rgb(1, 0.8, 0.00, 0.15), Rgb(0.2, 0.78, 0.35, 0.125), Rgb(0.2, 0.68, 0.9, 0.175), Rgb(0, 0.48, 1.00, 0.15), Rgb(0.69, 0.32, 0.87, 0.15), Rgb(1, 0.23, 0.19, 0.175) });
    private static readonly Brush HubRingInk = Solid(Rgb(0.55, 0.55, 0.55, 0.6)), HoleInk = Solid(Rgb(0, 0, 0, 0.85));
    private static readonly Pen RimPen = MakePen(Solid(Rgb(1, 1, 1, 0.6)), 1, false);

    /// <summary>
    /// Draws the shadow, silver face, fixed rainbow, then the rotating hub ring and hole, and
    /// finally a rim at r - 0.5 so the 1-unit stroke stays inside the edge.
    /// </summary>
    private static void DrawDisc(DrawingContext dc, Point c, double r, Brush silver, Transform rainbowPlace, double spin)
    {
        ShadeEllipse(dc, DiscShade, c, r);
        dc.DrawEllipse(silver, null, c, r, r);
        DrawWedges(dc, rainbowPlace, RainbowInks);
        dc.PushTransform(new RotateTransform(spin, c.X, c.Y));
        dc.DrawEllipse(HubRingInk, null, c, r * 0.3, r * 0.3);
        dc.DrawEllipse(HoleInk, null, c, r * 0.1, r * 0.1);
        dc.Pop();
        dc.DrawEllipse(null, RimPen, c, r - 0.5, r - 0.5);
    }

    private void DrawCd(DrawingContext dc, double dip)
    {
        dc.DrawRoundedRectangle(TrayInk, null, new Rect(65, 20, 250, 150), 6, 6);
        DrawDisc(dc, new Point(190, 95), 68, CdSilver, CdRainbowPlace, PlayerArt.CdSpin(_time, _playing));

        dc.DrawRoundedRectangle(CdDeckInk, null, new Rect(10, 170, 360, 110), 8, 8);
        FormattedText display = _cdText.Get(PlayerArt.CdDisplay(_time, _playing), dip, CdFace, 17, Cyan, 0);
        // The plate is at least 118 wide (12 bars at a 10-unit pitch, the last one 8 wide) plus 10
        // units of padding on each side.
        double plateWidth = Math.Max(display.WidthIncludingTrailingWhitespace, 118) + 20;
        // Stacks a 10-unit top pad, the text, a 4-unit gap, the 6-unit meter and a 10-unit bottom
        // pad.
        double plateHeight = 10 + display.Height + 4 + 6 + 10;
        // Centres the plate, a 16-unit gap and the 102-wide button block on x = 190; a 100-wide
        // display gives plateWidth 138 and plateX = 190 - 256 / 2 = 62.
        double plateX = 190 - (plateWidth + 16 + 102) / 2, plateY = 225 - plateHeight / 2;
        dc.DrawRoundedRectangle(Brushes.Black, null, new Rect(plateX, plateY, plateWidth, plateHeight), 4, 4);

        Point text = new(plateX + 10, plateY + 10);
        Glow(dc, display, text, 0.3);
        dc.DrawText(display, text);

        // Bar i lights when i < bars, so a count of 0 or less leaves all 12 dim and 12 or more
        // lights them all.
        int bars = PlayerArt.CdBars(_level);
        double meterY = plateY + 10 + display.Height + 4;
        for (int i = 0; i < 12; i++)
            dc.DrawRectangle(i < bars ? Cyan : CyanDim, null, new Rect(plateX + 10 + i * 10, meterY, 8, 6));

        double buttonsX = plateX + plateWidth + 16;
        // Keys sit 24 and 78 units past the block's left edge; with a 48-wide key, the block spans
        // 102 units.
        DrawKey(dc, buttonsX + 24, 209, Glyph.Play, _playing);
        DrawKey(dc, buttonsX + 78, 209, Glyph.Pause, !_playing);
        DrawKey(dc, buttonsX + 24, 241, Glyph.BackwardEnd, false);
        DrawKey(dc, buttonsX + 78, 241, Glyph.Eject, false);
    }

    private static readonly Brush LaserDeckInk = TopDown(Rgb(0.86, 0.86, 0.86), Rgb(0.62, 0.62, 0.62));
    private static readonly Shade LaserPlateShade = new(0.5, 8, 8);
    private static readonly Brush RailInk = Solid(Rgb(0.35, 0.35, 0.35));
    private static readonly Brush Amber = Solid(Rgb(1.00, 0.62, 0.15));
    private static readonly Brush LedOn = Solid(Rgb(0.2, 0.78, 0.35)), LedOff = Solid(Rgb(0.3, 0.3, 0.3));
    private static readonly Brush LedGlow = Frozen(new RadialGradientBrush(new GradientStopCollection { new GradientStop(Rgb(0.2, 0.78, 0.35, 0.8), 0.45), new GradientStop(Rgb(0.2, 0.78, 0.35, 0), 1) }));
    private static readonly Typeface LaserFace = new(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Transform LaserTilt = Frozen(new ScaleTransform(1, 0.42, 190, 105));

    /// <summary>
    /// The deck, rail, display, LED and keys are drawn first; the tilted disc comes last, so it
    /// overlaps the deck.
    /// </summary>
    private void DrawLaser(DrawingContext dc, double dip)
    {
        Rect plate = new(5, 180, 370, 120);
        ShadeRect(dc, LaserPlateShade, plate, 6);
        dc.DrawRoundedRectangle(LaserDeckInk, null, plate, 6, 6);

        FormattedText display = _laserText.Get(PlayerArt.LaserDisplay(_time, _playing), dip, LaserFace, 13, Amber, 0);
        double plateWidth = display.WidthIncludingTrailingWhitespace + 16;
        double plateHeight = display.Height + 10;
        // The control row is at least as tall as a key (26 units).
        double control = Math.Max(plateHeight, 26);
        // With control = 26: playY = 240 - 30 + 20 = 230, and the next line gives screenY = 230 +
        // 14 + 13 = 257.
        double playY = 240 - (34 + control) / 2 + 20;
        double screenY = playY + 4 + 10 + control / 2;

        dc.DrawRectangle(RailInk, null, new Rect(25, playY, 330, 4));
        // Centres the row on x = 190: display plate, 14 gap, 8-unit LED, 14 gap, a 48-wide key, 14
        // gap, another 48-wide key.
        double plateX = 190 - (plateWidth + 14 + 8 + 14 + 48 + 14 + 48) / 2;
        dc.DrawRoundedRectangle(Brushes.Black, null, new Rect(plateX, screenY - plateHeight / 2, plateWidth, plateHeight), 3, 3);

        Point text = new(plateX + 8, screenY - display.Height / 2);
        Glow(dc, display, text, 0.25);
        dc.DrawText(display, text);

        // The LED centre sits half its 8-unit width past the gap that follows the plate.
        Point led = new(plateX + plateWidth + 14 + 4, screenY);
        if (_playing)
            dc.DrawEllipse(LedGlow, null, led, 8, 8);
        dc.DrawEllipse(_playing ? LedOn : LedOff, null, led, 4, 4);

        double buttonsX = plateX + plateWidth + 14 + 8 + 14;
        DrawKey(dc, buttonsX + 24, screenY, Glyph.Play, _playing);
        // The second key sits one key width plus the 14-unit gap to the right of the first.
        DrawKey(dc, buttonsX + 48 + 14 + 24, screenY, Glyph.Eject, false);

        // Squashing to 42% about (190, 105) tilts the shadow, silver, rainbow and hub together;
        // the 105-unit disc then spans about y = 61 to 149.
        dc.PushTransform(LaserTilt);
        DrawDisc(dc, new Point(190, 105), 105, LaserSilver, LaserRainbowPlace, PlayerArt.LaserSpin(_time, _playing));
        dc.Pop();
    }
}
