/*
 * Renders an audio-driven visualiser as a WPF element. Each frame the host calls Draw with a
 * VisualSound snapshot, a clock and the reduced-motion flag. Draw stores them, turns the clock
 * difference into a bounded time step, advances the shared timers and the simulation state of the
 * selected scene, and requests a repaint. OnRender paints the ground, resolves the palette into
 * one colour per band, and dispatches on Mode to one drawing method. Most scenes collect their
 * shapes into frozen StreamGeometry objects, one per band, so each band needs only one pen or
 * brush. When Halos is set, a wider and fainter stroke goes under each main stroke or fill.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.UI;

/// <summary>
/// Draws the Visuals mode: one of the band-coloured scenes, redrawn each frame from a
/// <see cref="VisualSound"/> snapshot and the current visual settings.
/// </summary>
public sealed class VisualsCanvas : FrameworkElement
{
    /// <summary>
    /// One colour per band, rewritten by Colours on every render that gets past the size check. Its
    /// length is the band count n that every scene loops over, and band indexes from layouts are
    /// looked up here.
    /// </summary>
    private readonly Color[] _colours = new Color[VisualSound.BandCount];
    /// <summary>
    /// Latest snapshot stored by Draw. While it is null (before the first Draw), OnRender paints
    /// only the ground.
    /// </summary>
    private VisualSound? _sound;

    /// <summary>
    /// Clock from the last Draw. Scenes multiply it by 0.3 under reduced motion to get their own
    /// animation time t.
    /// </summary>
    private double _clock;
    /// <summary>
    /// Reduced-motion flag from the last Draw. Used both to scale the step in Draw and to slow each
    /// scene's clock at render time.
    /// </summary>
    private bool _reduce;
    /// <summary>
    /// Accumulated turn of the mirror ball. It is advanced on every Draw whatever the mode, so the
    /// ball is already turning when Disco is selected.
    /// </summary>
    private double _discoTurn;
    /// <summary>
    /// Accumulated travel over the circuit board, advanced on every Draw from the scaled step and
    /// the bass. RowDepth and RowId read it to scroll the rows.
    /// </summary>
    private double _circuitFlight;

    /// <summary>
    /// NaN means no earlier frame, so the first Draw gets a step of zero instead of a jump from an
    /// arbitrary start time.
    /// </summary>
    private double _lastClock = double.NaN;

    /// <summary>
    /// Beat-flash state fed with the unscaled step. Within this class only the Scope halo reads its
    /// Pulse.
    /// </summary>
    private readonly FlashGate _flashGate = new FlashGate();

    public bool Freeze { get; set; }

    public bool FollowGlow { get; set; }

    public VisualPerformance Performance { get; set; }

    public string Shape { get; set; } = string.Empty;

    public double Count { get; set; } = VisualControls.DefaultCount;

    public double Detail { get; set; } = VisualControls.DefaultDetail;
    public double Symmetry { get; set; } = VisualControls.DefaultSymmetry;
    public double Speed { get; set; } = VisualControls.DefaultSpeed;
    public double Glow { get; set; } = VisualControls.DefaultGlow;
    /// <summary>
    /// Render quality. Wherever it is read, it is clamped to the range from
    /// VisualPerformancePlanner.MinimumQuality to 1. It shrinks drawing detail and segment budgets.
    /// </summary>
    public double Quality { get; set; } = 1.0;
    /// <summary>
    /// When true, most scenes first draw a wider, fainter copy of each stroke, or a soft edge
    /// around each fill, using the Halo and FillHalo helpers.
    /// </summary>
    public bool Halos { get; set; } = true;
    /// <summary>
    /// Painted across the whole element at the start of every render, even when no snapshot is
    /// available or the element is too small to draw a scene.
    /// </summary>
    public Color Ground { get; set; } = Color.FromRgb(7, 9, 11);

    /// <summary>Detail scaled by the render quality before the shape builders read it.</summary>
    public double DetailForDrawing => VisualControls.ClampDetail(Detail) * Math.Clamp(Quality, VisualPerformancePlanner.MinimumQuality, 1.0);

    /// <summary>Width of the soft outer stroke - wider at higher Glow.</summary>
    private double HaloWidth(double width) => width * (2.0 + 6.0 * VisualControls.ClampGlow(Glow));

    /// <summary>Scales the same soft stroke's alpha with Glow.</summary>
    private double HaloAlpha(double alpha) => alpha * (0.06 + 0.16 * VisualControls.ClampGlow(Glow));

    /// <summary>Width of the soft edge stroked around filled shapes.</summary>
    private double FillHaloWidth => 2.0 + 8.0 * VisualControls.ClampGlow(Glow);

    /// <summary>Alpha of the soft edge around filled shapes, kept lower than <see cref="HaloAlpha"/>.</summary>
    private double FillHaloAlpha(double alpha) => alpha * (0.05 + 0.12 * VisualControls.ClampGlow(Glow));

    /// <summary>Scales a segment budget by the render quality, never below one.</summary>
    private int Budget(double full) => Math.Max(1, (int)(full * Math.Clamp(Quality, VisualPerformancePlanner.MinimumQuality, 1.0)));

    /// <summary>
    /// Band levels copied out of the snapshot so JuliaLayout.Build receives a plain array.
    /// </summary>
    private readonly double[] _juliaLevels = new double[VisualSound.BandCount];
    /// <summary>
    /// Reused across frames and filled by JuliaLayout.Build on each Julia render. The initial
    /// capacity of 3200 avoids regrowing the list for typical dot counts.
    /// </summary>
    private readonly List<JuliaDot> _juliaDots = new List<JuliaDot>(3200);
    /// <summary>
    /// Band levels cached once per Psychedelic frame, so the ring pass, the spoke passes and the
    /// end-marker pass all see the same values.
    /// </summary>
    private readonly double[] _psyLevels = new double[VisualSound.BandCount];

    /// <summary>This frame's end-tip x/y for every band and spoke copy, marked with dots.</summary>
    private readonly double[] _psyEndX = new double[VisualSound.BandCount * PsychedelicLayout.MaxCopies];
    /// <summary>
    /// Indexed like the x array, as band * copies + copy. Because copies is capped at MaxCopies,
    /// the largest index, n * copies - 1, stays inside the array.
    /// </summary>
    private readonly double[] _psyEndY = new double[VisualSound.BandCount * PsychedelicLayout.MaxCopies];

    public VisualPalette Palette { get; set; }

    public bool Light { get; set; }

    public double Cycle { get; set; }

    public VisualsMode Mode { get; set; }

    private readonly FlowersState _flowerState = new FlowersState();
    /// <summary>
    /// Per-frame scratch for Flowers. DrawFlowers resets every entry, then fills only the bands
    /// that have a visible bloom.
    /// </summary>
    private readonly StreamGeometry?[] _flowerPetals = new StreamGeometry?[VisualSound.BandCount];
    /// <summary>
    /// Marks the bands that have at least one bloom above the fade floor this frame. Only those
    /// bands get a petal geometry built.
    /// </summary>
    private readonly bool[] _flowerBandUsed = new bool[VisualSound.BandCount];
    /// <summary>
    /// Forest storm state, built from OceanForestRandom.EngineSeed, the same seed the ocean scene
    /// receives.
    /// </summary>
    private readonly ForestScene _forest = new ForestScene(OceanForestRandom.EngineSeed);
    /// <summary>
    /// Tree geometries built in one loop and read by the separate fill and outline passes. Sized by
    /// ForestLayout.MaxTrees, which also caps the tree count.
    /// </summary>
    private readonly StreamGeometry?[] _forestTrees = new StreamGeometry?[ForestLayout.MaxTrees];
    /// <summary>
    /// Band of each cached tree, so the fill and outline passes look up the same colour and level
    /// that the tree was built with.
    /// </summary>
    private readonly int[] _forestTreeBands = new int[ForestLayout.MaxTrees];
    private readonly LavaState _lavaState = new LavaState();
    /// <summary>
    /// Blob layout for the current frame, computed before the clipped passes. Its length is one of
    /// the caps on how many blobs are drawn.
    /// </summary>
    private readonly LavaBlob[] _lavaBlobs = new LavaBlob[VisualSound.BandCount];
    /// <summary>
    /// Maze board built from MazeRandom.DefaultSeed. Its Builds counter changes when a new maze is
    /// generated, which invalidates the wall cache.
    /// </summary>
    private readonly MazeBoard _maze = new MazeBoard(MazeRandom.DefaultSeed);
    private readonly double[] _mazeLevels = new double[VisualSound.BandCount];
    /// <summary>
    /// Cached wall geometry per band. An entry is null when that band has no wall segment or
    /// pillar.
    /// </summary>
    private readonly StreamGeometry?[] _mazeWalls = new StreamGeometry?[VisualSound.BandCount];
    /// <summary>
    /// Cache key for the walls: the maze build number and the element size they were made for. The
    /// initial value of -1 never matches a real key, so the first Maze render builds the walls.
    /// </summary>
    private int _mazeWallBuild = -1;
    private double _mazeWallW = -1;
    private double _mazeWallH = -1;
    /// <summary>
    /// Ocean state, seeded like the forest, and advanced by StepOcean only while Ocean is the mode.
    /// </summary>
    private readonly OceanScene _ocean = new OceanScene(OceanForestRandom.EngineSeed);
    private readonly SpaceRocksState _rockState = new SpaceRocksState();
    private readonly StarfieldState _starState = new StarfieldState();
    /// <summary>
    /// The four star arrays share one index per star. Their length of 360 caps how many stars one
    /// frame can draw.
    /// </summary>
    private readonly double[] _starX = new double[360];
    private readonly double[] _starY = new double[360];
    private readonly double[] _starRadius = new double[360];
    private readonly int[] _starBand = new int[360];

    /// <summary>
    /// Fixed colour for the muncher, independent of the palette and of Light.
    /// </summary>
    private static readonly Color MazeYellow = Color.FromRgb(255, 217, 51);

    /// <summary>
    /// Entry point for one frame, called by the host. It only updates state and schedules a
    /// repaint; the actual painting happens in OnRender, which reads the fields stored here.
    /// </summary>
    public void Draw(VisualSound sound, double clock, bool reduceMotion)
    {
        _sound = sound;
        _clock = clock;
        _reduce = reduceMotion;

        // Step since the previous Draw, clamped to [0, 0.25] seconds, so a clock that runs
        // backwards or a long stall cannot jump any simulation. For example, a clock going from
        // 10.0 to 10.9 gives 0.25.
        var realDt = double.IsNaN(_lastClock) ? 0 : Math.Clamp(clock - _lastClock, 0.0, 0.25);
        _lastClock = clock;

        // reduce motion slows every mode's motion rather than stopping it.
        var dt = realDt * (reduceMotion ? 0.3 : 1.0);

        // The disco turn and the circuit flight advance on every call, not just in their own mode,
        // so their state stays continuous across mode switches.
        _discoTurn = DiscoLayout.Advance(_discoTurn, dt, sound.Bass);
        _circuitFlight = CircuitLayout.Advance(_circuitFlight, dt, sound.Bass);
        // The flash gate gets the real step and the real clock, so its pulse timing is not slowed
        // by reduced motion.
        _flashGate.Update(realDt, clock, sound.BeatFired, reduceMotion);

        // Each Step method returns at once unless its mode is the current one, so only the
        // selected scene's simulation moves. They run before the repaint request so OnRender sees
        // this frame's state.
        StepLava(sound, dt);
        StepStarfield(sound, dt);
        StepFlowers(sound, dt);
        StepSpaceRocks(sound, dt);
        StepMaze(sound, dt);
        StepOcean(sound, dt);
        StepForest(sound, dt, realDt, clock);

        // Requests a new OnRender pass, which paints using the snapshot and state stored above.
        InvalidateVisual();
    }

    /// <summary>Resolves the current palette into the colour array, read by every mode.</summary>
    private void Colours(double extra)
    {
        // One entry per band. The shift passed in as extra is added to Cycle, so Psychedelic can
        // rotate hues without changing the Cycle property.
        int n = _colours.Length;
        for (int index = 0; index < n; index++)
        {
            var (r, g, b) = VisualColours.Rgb(Palette, index, n, Cycle + extra, Light);
            // Channels from VisualColours arrive as fractions. They are scaled to bytes with
            // Math.Round, which rounds halves to even: a channel of 0.5 gives 127.5, which becomes
            // 128.
            _colours[index] = Color.FromRgb((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
        }
    }

    /// <summary>
    /// Makes a new frozen solid brush on every call. The alpha is clamped to [0, 1] before scaling,
    /// so out-of-range values from layouts still give a valid byte. For example, alpha 1.3 becomes
    /// 255.
    /// </summary>
    private static Brush Solid(Color c, double alpha)
    {
        var brush = new SolidColorBrush(
            Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0.0, 1.0) * 255), c.R, c.G, c.B));
        // Freezing makes the brush unchangeable, which lets WPF use it without tracking changes.
        brush.Freeze();
        return brush;
    }

    private static Pen Stroke(Color c, double alpha, double width)
    {
        // Round joins and caps keep the ends of short segments and the corners of dense polylines
        // from showing sharp spikes at wide halo widths.
        var pen = new Pen(Solid(c, alpha), width) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Repaints the whole element. It uses the stored snapshot and clock rather than taking new
    /// input, so it can run on WPF's own invalidations between Draw calls.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;

        // the canvas paints its own ground across itself.
        dc.DrawRectangle(Solid(Ground, 1), null, new Rect(0, 0, Math.Max(0, w), Math.Max(0, h)));

        // The field is read into a local once, so the null check and every drawing method use the
        // same snapshot.
        var sound = _sound;
        // Nothing but the ground is drawn before the first snapshot, or when either side is under
        // 20 device-independent units.
        if (sound is null || w < 20 || h < 20)
        {
            return;
        }

        // psychedelic turns the palette's hues over time; every other mode draws unshifted.
        Colours(Mode == VisualsMode.Psychedelic
            ? PsychedelicLayout.HueTurn(_clock * (_reduce ? 0.3 : 1.0))
            : 0.0);

        // Mode selects exactly one scene per render. Any value not listed, including Mandala
        // itself, falls to the default branch and draws the mandala.
        switch (Mode)
        {
            case VisualsMode.Spectrum:
                DrawSpectrum(dc, sound, w, h);
                break;
            case VisualsMode.Scope:
                DrawScope(dc, sound, w, h);
                break;
            case VisualsMode.Rings:
                DrawRings(dc, sound, w, h);
                break;
            case VisualsMode.Spiral:
                DrawSpiral(dc, sound, w, h);
                break;
            case VisualsMode.Tree:
                DrawTree(dc, sound, w, h);
                break;
            case VisualsMode.Rainbow:
                DrawRainbow(dc, sound, w, h);
                break;
            case VisualsMode.Laser:
                DrawLaser(dc, sound, w, h);
                break;
            case VisualsMode.Disco:
                DrawDisco(dc, sound, w, h);
                break;
            case VisualsMode.Flowers:
                DrawFlowers(dc, sound, w, h);
                break;
            case VisualsMode.Starfield:
                DrawStarfield(dc, sound, w, h);
                break;
            case VisualsMode.Lava:
                DrawLava(dc, sound, w, h);
                break;
            case VisualsMode.Circuit:
                DrawCircuit(dc, sound, w, h);
                break;
            case VisualsMode.Psychedelic:
                DrawPsychedelic(dc, sound, w, h);
                break;
            case VisualsMode.Julia:
                DrawJulia(dc, sound, w, h);
                break;
            case VisualsMode.SpaceRocks:
                DrawSpaceRocks(dc, sound, w, h);
                break;
            case VisualsMode.Maze:
                DrawMaze(dc, sound, w, h);
                break;
            case VisualsMode.Ocean:
                DrawOcean(dc, sound, w, h);
                break;
            case VisualsMode.Forest:
                DrawForest(dc, sound, w, h);
                break;
            default:
                DrawMandala(dc, sound, w, h);
                break;
        }
    }

    /// <summary>
    /// Bars: one rounded coloured bar per band growing up from a baseline, swelling on the
    /// beat, with a dim mirror below the baseline.
    /// </summary>
    private void DrawSpectrum(DrawingContext dc, VisualSound sound, double w, double h)
    {
        // Bars are laid out across the width minus a 4% margin on each side. With w = 1000 and 10
        // bands, the margin is 40, the slot is 92, and each bar is 66.24 wide, centred in its
        // slot.
        int n = _colours.Length;
        double margin = w * 0.04;
        double slot = (w - 2 * margin) / n, barW = slot * 0.72;
        double baseline = h * 0.62;

        for (int i = 0; i < n; i++)
        {
            double norm = sound.Level(i);
            // The bar height is at least 2, so a silent band still shows a sliver. A band at level
            // 1 with Beat at 1 reaches 0.575 of the height.
            double bar = Math.Max(2d, norm * h * 0.5 * (1.0 + 0.15 * sound.Beat));
            double left = margin + i * slot + (slot - barW) / 2;
            // The upper bar rises from the baseline at 62% of the height, with fully rounded
            // quarter-width corners. Its alpha runs from 0.55 when silent to 1.0 at full level.
            dc.DrawRoundedRectangle(Solid(_colours[i], 0.55 + 0.45 * norm), null, new Rect(left, baseline - bar, barW, bar), barW * 0.25, barW * 0.25);
            // The reflection starts 2 units below the baseline, is 45% of the bar's height, and is
            // much fainter.
            dc.DrawRoundedRectangle(Solid(_colours[i], 0.18 + 0.12 * norm), null, new Rect(left, baseline + 2, barW, bar * 0.45), barW * 0.25, barW * 0.25);
        }
    }

    /// <summary>
    /// Waves: the sample window drawn as one coloured lane per band, with an optional
    /// wide halo pass underneath that pulses with the beat flash.
    /// </summary>
    private void DrawScope(DrawingContext dc, VisualSound sound, double w, double h)
    {
        var wave = sound.Wave;
        int len = wave.Count;
        // A lane needs at least two samples to form a line, so shorter windows draw nothing.
        if (len < 2) return;

        double cy = h / 2;
        double motion = h * 0.38;

        // the balance tilts the whole wave toward one side.
        var shift = sound.Balance * h * 0.12;

        int n = _colours.Length;

        // Pass 0 is the halo and pass 1 the crisp line. Starting at 1 when Halos is off skips the
        // halo pass, and running the halo first keeps it underneath.
        for (int pass = Halos ? 0 : 1; pass < 2; pass++)
        {
            var halo = pass == 0;

            for (int i = 0; i < n; i++)
            {
                // The sample range is split into n contiguous spans whose ends touch, so adjacent
                // lanes share a sample and the wave reads as one line. With 101 samples and 4
                // bands the spans are 0-25, 25-50, 50-75 and 75-100.
                int a0 = i * (len - 1) / n, a1 = (i + 1) * (len - 1) / n;
                // When there are fewer samples than bands, some spans are empty and are skipped.
                if (a1 <= a0) continue;

                var g = new StreamGeometry();
                using (var ctx = g.Open())
                {
                    for (int x = a0; x <= a1; x++)
                    {
                        double px = w * x / (len - 1);
                        double py = cy - wave[x] * motion + shift * (2.0 * x / (len - 1) - 1.0);
                        var p = new Point(px, py);
                        if (x == a0)
                        {
                            ctx.BeginFigure(p, false, false);
                        }
                        else
                        {
                            ctx.LineTo(p, true, true);
                        }
                    }
                }
                g.Freeze();

                var level = sound.Level(i);

                // The halo's alpha is 0.18 at Glow 0.5 and scales linearly with the clamped Glow.
                // Its width grows from 9 by up to 8 more with the flash pulse. The main line
                // thickens with the band level.
                var pen = halo
                    ? Stroke(_colours[i], 0.18 * VisualControls.ClampGlow(Glow) / 0.5, 9 + 8 * _flashGate.Pulse)
                    : Stroke(_colours[i], 0.9, 1.8 + 1.5 * level);

                dc.DrawGeometry(null, pen, g);
            }
        }
    }

    /// <summary>
    /// Mandala: per-band wavy rings around the centre, turning in alternate directions.
    /// </summary>
    private void DrawMandala(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        // The centre shifts sideways with the balance by up to 6% of the width.
        var center = new Point(w / 2 + sound.Balance * w * 0.06, h / 2);
        double baseRadius = Math.Min(w, h) * 0.46 * (1.0 + 0.04 * sound.Beat);
        // The number of bumps per ring is Symmetry rounded half away from zero and clamped to 2
        // through 12. For example, 2.5 gives 3.
        var spokes = Math.Max(2, Math.Min(12, (int)Math.Round(Symmetry, MidpointRounding.AwayFromZero)));
        // Segments per ring grow with detail, are capped by the quality budget shared among the
        // bands, and are never fewer than 24. At quality 1 with 30 bands the cap is 9000 / 30 =
        // 300.
        int segments = Math.Max(24, Math.Min(24 + (int)(DetailForDrawing * 96.0), Budget(9000) / Math.Max(1, n)));
        // Despite the name, this is the reduced-motion factor (0.3 or 1), multiplied into the
        // clock below rather than a time step.
        double dt = _reduce ? 0.3 : 1.0;

        for (int i = 0; i < n; i++)
        {
            var level = sound.Level(i);
            // Ring radii are spaced evenly from 10% to 96% of the base radius, from the first band
            // to the last.
            double orbit = baseRadius * (0.1 + 0.86 * i / (n - 1));
            double direction = i % 2 == 0 ? 1 : -1;
            // Even bands turn one way and odd bands the other, with higher bands turning faster.
            double spin = _clock * 0.15 * dt * direction * (0.4 + i / (double)n);
            double wobble = baseRadius * 0.045 * (0.3 + level);

            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // The loop runs to k = segments inclusive, so the last point lands back on the
                // first angle, and the figure is also marked closed.
                for (int k = 0; k <= segments; k++)
                {
                    double angle = 2 * Math.PI * k / segments + spin;
                    double wiggle = Math.Sin(spokes * angle + _clock * dt * (1.0 + 0.03 * i));
                    double radius = orbit + wobble * wiggle;
                    var p = new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
                    if (k == 0)
                    {
                        ctx.BeginFigure(p, false, true);
                    }
                    else
                    {
                        ctx.LineTo(p, true, true);
                    }
                }
            }
            g.Freeze();

            dc.DrawGeometry(null,
                Stroke(_colours[i], 0.3 + 0.7 * level, 1.2 + 1.8 * level),
                g);
        }
    }

    /// <summary>
    /// Rings: concentric rings, drawn outermost first, swelling with level and beat.
    /// </summary>
    private void DrawRings(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        // The rings are centred on a point that slides sideways with the balance by up to 8% of
        // the width.
        var center = new Point(w / 2 + sound.Balance * w * 0.08, h / 2);
        double outerRadius = Math.Min(w, h) * 0.47;

        // Rings are drawn from the last band inward, so the smaller inner rings paint on top of
        // the larger outer ones.
        for (int i = n - 1; i >= 0; i--)
        {
            var level = sound.Level(i);
            // The base radius runs from 6% of the outer radius for the first band to 96% for the
            // last. Level adds up to 5% and the beat up to 1%.
            double radius = outerRadius * (0.06 + 0.9 * i / (n - 1))
                          + level * outerRadius * 0.05
                          + sound.Beat * outerRadius * 0.01;
            double alpha = 0.2 + 0.8 * level;
            double width = 1 + 6 * level;

            if (Halos)
            {
                dc.DrawEllipse(null, Stroke(_colours[i], HaloAlpha(alpha), HaloWidth(width)), center, radius, radius);
            }
            dc.DrawEllipse(null, Stroke(_colours[i], alpha, width), center, radius, radius);
        }

        // The hub uses the first band's colour. Its radius is 5% of the outer radius, doubling at
        // full bass, and its alpha rises with the bass.
        dc.DrawEllipse(Solid(_colours[0], 0.25 + 0.6 * sound.Bass), null, center,
            outerRadius * 0.05 * (1 + sound.Bass), outerRadius * 0.05 * (1 + sound.Bass));
    }

    /// <summary>
    /// Spiral: arms cycling the palette, the arm count taken from Symmetry.
    /// </summary>
    private void DrawSpiral(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        // The arm count, the step count, the reach and each point's position all come from
        // SpiralLayout. Here the steps are capped by a budget of 8000 scaled by quality.
        int arms = SpiralLayout.Arms(Symmetry);
        int steps = SpiralLayout.Steps(DetailForDrawing, n, arms, Budget(400 * 20));
        double reach = SpiralLayout.Reach(w, h);
        double t = _clock * (_reduce ? 0.3 : 1.0);
        double cx = w / 2, cy = h / 2;
        var wave = sound.Wave;

        for (int i = 0; i < n; i++)
        {
            var level = sound.Level(i);
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // Each arm is a separate open figure in the same band geometry, so all arms of one
                // band share one stroke.
                for (int armIndex = 0; armIndex < arms; armIndex++)
                {
                    for (int k = 0; k <= steps; k++)
                    {
                        double angle = SpiralLayout.Theta(i, n, k, steps);
                        double waveValue = SpiralLayout.WaveAt(wave, SpiralLayout.WavePosition(angle, armIndex));
                        var (px, py) = SpiralLayout.Point(cx, cy, reach, angle, armIndex, arms, t, level, waveValue);
                        var p = new Point(px, py);
                        if (k == 0)
                        {
                            ctx.BeginFigure(p, false, false);
                        }
                        else
                        {
                            ctx.LineTo(p, true, true);
                        }
                    }
                }
            }
            g.Freeze();
            double width = SpiralLayout.LineWidth(level), alpha = SpiralLayout.LineAlpha(level);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[i], HaloAlpha(alpha), HaloWidth(width)), g);
            }
            dc.DrawGeometry(null, Stroke(_colours[i], alpha, width), g);
        }
    }

    /// <summary>
    /// Tree: a branching tree whose segments are bucketed into one geometry per band,
    /// with small circles marking the branch tips.
    /// </summary>
    private void DrawTree(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        double detail = DetailForDrawing;
        // Levels are copied into a new array each frame, because TreeLayout.Build takes a plain
        // array of band levels.
        var levels = new double[n];
        for (int i = 0; i < n; i++)
        {
            levels[i] = sound.Level(i);
        }

        int depth = TreeLayout.Depth(detail, sound.Bass, 1);
        double t = _clock * (_reduce ? 0.3 : 1.0);
        double spread = TreeLayout.Spread(sound.Mids, t);
        double size = TreeLayout.Reach(w, h);

        // Build returns flat segments, each tagged with a band, a tip flag and a tip radius. The
        // loop below scans the whole list once per band.
        var segments = TreeLayout.Build(w / 2.0, h / 2.0, size, depth, spread, t, sound.Bass, levels);

        // bucket into one geometry per band, opened in band order
        for (int i = 0; i < n; i++)
        {
            var g = new StreamGeometry();
            var any = false;
            using (var ctx = g.Open())
            {
                foreach (var seg in segments)
                {
                    if (seg.Band != i)
                    {
                        continue;
                    }
                    any = true;
                    ctx.BeginFigure(new Point(seg.X1, seg.Y1), false, false);
                    ctx.LineTo(new Point(seg.X2, seg.Y2), true, true);
                }
            }
            // A band that owns no segment draws nothing, not even a halo.
            if (!any)
            {
                continue;
            }
            g.Freeze();

            double level = levels[i];
            double width = TreeLayout.LineWidth(detail, level);
            double alpha = TreeLayout.LineAlpha(level);
            var pen = Stroke(_colours[i], alpha, width);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[i], HaloAlpha(alpha), HaloWidth(width)), g);
            }
            dc.DrawGeometry(null, pen, g);

            foreach (var seg in segments)
            {
                if (seg.Band == i && seg.Tip)
                {
                    // Tips are circles stroked with the band's main pen, not filled, and they get
                    // no halo pass.
                    dc.DrawEllipse(null, pen, new Point(seg.X2, seg.Y2), seg.TipRadius, seg.TipRadius);
                }
            }
        }
    }

    /// <summary>
    /// Rainbow: one arc per band over a shared base, each breathing with its band's level
    /// and shimmering with the highs.
    /// </summary>
    private void DrawRainbow(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        int segments = RainbowLayout.Segments(DetailForDrawing);
        double baseY = RainbowLayout.BaseY(h);

        double outer = RainbowLayout.Outer(w, h);

        double inner = RainbowLayout.Inner(outer);
        double slot = RainbowLayout.Slot(outer, n);
        double t = _clock * (_reduce ? 0.3 : 1.0);
        double cx = w / 2;

        for (int i = 0; i < n; i++)
        {
            var level = sound.Level(i);

            // per-band breathing, staggered so the arcs never pulse together
            double swell = RainbowLayout.Swell(t, i, slot, level);

            double radius = RainbowLayout.Radius(inner, slot, RainbowLayout.Position(i, n), swell);
            // Every band shares the centre x and the base y. Only the radius differs, so the arcs
            // nest.
            var pts = RainbowLayout.Arc(cx, baseY, radius, segments);

            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                for (int k = 0; k < pts.Count; k++)
                {
                    var p = new Point(pts[k].Item1, pts[k].Item2);
                    if (k == 0)
                    {
                        ctx.BeginFigure(p, false, false);
                    }
                    else
                    {
                        ctx.LineTo(p, true, true);
                    }
                }
            }
            g.Freeze();

            // Widths below 0.5 are raised to 0.5, so a silent band still draws a visible hairline
            // if its alpha allows.
            double width = Math.Max(0.5, RainbowLayout.Width(slot, level));
            double alpha = RainbowLayout.Shimmer(t, i, sound.Highs);
            // Arcs whose shimmer alpha is 0.003 or less are skipped after building, with no halo
            // either.
            if (alpha <= 0.003)
            {
                continue;
            }
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[i], HaloAlpha(alpha), HaloWidth(width)), g);
            }
            dc.DrawGeometry(null, Stroke(_colours[i], alpha, width), g);
        }
    }

    /// <summary>
    /// Laser: one beam per band fanning out from a shared origin near the bottom centre,
    /// its length and width driven by the band's level, with a bass-sized head at the origin.
    /// </summary>
    private void DrawLaser(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        // Every beam starts at the same origin, horizontally centred, at the height given by
        // LaserLayout.
        var origin = new Point(w / 2, LaserLayout.OriginY(h));
        var radius = LaserLayout.Radius(w, h);
        double t = _clock * (_reduce ? 0.3 : 1.0);

        for (int i = 0; i < n; i++)
        {
            var level = sound.Level(i);
            double across = LaserLayout.Across(i, n);

            double angle = LaserLayout.Angle(i, n, t);

            // The beam length combines the layout radius, the band level, the beam's position
            // across the fan and the balance, so the balance can lengthen one side of the fan.
            var length = LaserLayout.Length(radius, level, across, sound.Balance);
            var (tipX, tipY) = LaserLayout.Tip(origin.X, origin.Y, length, angle);

            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(origin, false, false);
                ctx.LineTo(new Point(tipX, tipY), true, true);
            }
            g.Freeze();

            double width = LaserLayout.LineWidth(level);
            double alpha = LaserLayout.LineAlpha(level);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[i], HaloAlpha(alpha), HaloWidth(width)), g);
            }
            dc.DrawGeometry(null, Stroke(_colours[i], alpha, width), g);
        }

        var head = LaserLayout.HeadRadius(sound.Bass);
        // The head is filled with the first band's colour at 0.9 alpha. It is drawn after every
        // beam so it covers their shared start.
        dc.DrawEllipse(Solid(_colours[0], 0.9), null, origin, head, head);
    }

    /// <summary>
    /// Disco: a turning mirror ball - facets on the visible side bucketed into one filled
    /// geometry per band over a grey body, hung from a chain at the top edge.
    /// </summary>
    private void DrawDisco(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        double cx = w / 2;
        double radius = DiscoLayout.Radius(w, h);
        double ball = DiscoLayout.BallRadius(radius);
        double cy = DiscoLayout.CentreY(h / 2, radius);
        // One list of facet rectangles per band, created only when a facet lands on that band. A
        // band without facets stays null and is skipped.
        var facets = new List<Rect>?[n];

        for (int row = 0; row < DiscoLayout.Rows; row++)
        {
            double latitude = DiscoLayout.Latitude(row);
            double ring = DiscoLayout.RingRadius(ball, latitude);
            double facetY = DiscoLayout.FacetY(cy, ball, latitude);
            double halfH = DiscoLayout.FacetHalfHeight(ball);
            for (int col = 0; col < DiscoLayout.Columns; col++)
            {
                double longitude = DiscoLayout.Longitude(col, _discoTurn);
                double facing = DiscoLayout.Facing(longitude);
                // Facets that the layout reports as not facing the viewer are dropped, so only the
                // visible side of the ball is drawn.
                if (!DiscoLayout.Shows(facing))
                {
                    continue;
                }
                double facetX = DiscoLayout.FacetX(cx, ring, longitude);
                // The facet width depends on how directly it faces the viewer, so facets near the
                // rim come out narrower.
                double halfW = DiscoLayout.FacetHalfWidth(ring, facing);
                int band = DiscoLayout.Band(row, col, n);
                (facets[band] ??= new List<Rect>()).Add(new Rect(facetX - halfW, facetY - halfH, halfW * 2, halfH * 2));
            }
        }

        byte bodyGrey = (byte)Math.Round(DiscoLayout.BodyGrey(Light) * 255);
        // The grey body is drawn before any facet, so the coloured facets sit on top of it. Its
        // shade comes from DiscoLayout.BodyGrey and depends on Light.
        dc.DrawEllipse(Solid(Color.FromRgb(bodyGrey, bodyGrey, bodyGrey), 1), null, new Point(cx, cy), ball, ball);

        for (int band = 0; band < n; band++)
        {
            var rects = facets[band];
            if (rects is null)
            {
                continue;
            }
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                foreach (var rect in rects)
                {
                    // Each rectangle becomes its own closed, filled four-corner figure, so one
                    // fill call paints all of a band's facets.
                    ctx.BeginFigure(rect.TopLeft, true, true);
                    ctx.LineTo(rect.TopRight, true, false);
                    ctx.LineTo(rect.BottomRight, true, false);
                    ctx.LineTo(rect.BottomLeft, true, false);
                }
            }
            g.Freeze();
            // The alpha follows the band's level, so facets light up as their band gets louder.
            double alpha = DiscoLayout.FacetAlpha(sound.Level(band));
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[band], FillHaloAlpha(alpha), FillHaloWidth), g);
            }
            dc.DrawGeometry(Solid(_colours[band], alpha), null, g);
        }

        // The chain is a vertical line from the top edge down to where DiscoLayout says the ball
        // hangs, drawn after the ball in a fixed grey.
        var chain = new StreamGeometry();
        using (var ctx = chain.Open())
        {
            ctx.BeginFigure(new Point(cx, 0), false, false);
            ctx.LineTo(new Point(cx, DiscoLayout.ChainBottom(cy, ball)), true, true);
        }
        chain.Freeze();
        var chainColor = Color.FromRgb(153, 153, 153);
        if (Halos)
        {
            dc.DrawGeometry(null, Stroke(chainColor, HaloAlpha(0.5), HaloWidth(1.5)), chain);
        }
        dc.DrawGeometry(null, Stroke(chainColor, 0.5, 1.5), chain);
    }

    /// <summary>
    /// Circuit: a flight over a perspective circuit board - a sky gradient above the
    /// horizon, lane and row traces, chips whose height follows their band, and a glow
    /// on the horizon.
    /// </summary>
    private void DrawCircuit(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        double cx = w / 2;
        double horizon = CircuitLayout.Horizon(h);
        double t = _clock * (_reduce ? 0.3 : 1.0);
        double bank = CircuitLayout.Bank(t, sound.Mids);
        double drift = CircuitLayout.Drift(t);

        // Clips all drawing to the element's bounds, because projected chips and the horizon glow
        // can reach past the edges. It is popped at the end of the method.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));

        // The sky uses absolute coordinates. It runs from fully transparent at 20% of the horizon
        // height down to the loudness-driven alpha at the horizon.
        var sky = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, horizon * 0.2),
            EndPoint = new Point(0, horizon),
        };
        // The sky's top and bottom colours are taken from bands 28 and 16, so this scene needs at
        // least 29 palette colours.
        var skyTop = _colours[28];
        var skyLow = _colours[16];
        sky.GradientStops.Add(new GradientStop(Color.FromArgb(0, skyTop.R, skyTop.G, skyTop.B), 0));
        // The sky alpha is rounded to a byte and clamped to [0, 255], so a value from SkyAlpha
        // outside [0, 1] still gives a valid colour.
        sky.GradientStops.Add(new GradientStop(Color.FromArgb((byte)Math.Clamp(Math.Round(CircuitLayout.SkyAlpha(sound.Loud) * 255), 0, 255), skyLow.R, skyLow.G, skyLow.B), 1));
        sky.Freeze();
        dc.DrawRectangle(sky, null, new Rect(0, 0, w, horizon));

        // Per-band buckets for the trace lines, the chip bodies and the chip top edges. Each is
        // created when first needed, like the disco facets.
        var traces = new List<(Point A, Point B)>?[n];
        var chips = new List<Rect>?[n];
        var chipTops = new List<(Point A, Point B)>?[n];

        // The loop is inclusive of Lanes, because Lanes columns are bounded by Lanes + 1 lines
        // running from near depth 0 to far depth 1.
        for (int lane = 0; lane <= CircuitLayout.Lanes; lane++)
        {
            double across = CircuitLayout.Across(lane);
            var (nearX, nearY) = CircuitLayout.Project(across, 0, cx, w, h, bank, drift);
            var (farX, farY) = CircuitLayout.Project(across, 1, cx, w, h, bank, drift);
            int band = CircuitLayout.LaneBand(lane, n);
            (traces[band] ??= new List<(Point A, Point B)>()).Add((new Point(nearX, nearY), new Point(farX, farY)));
        }

        // Each depth row gives one cross trace from x = -1 to x = 1 at a depth shifted by the
        // flight distance, so the rows scroll towards the viewer.
        for (int row = 0; row < CircuitLayout.DepthRows; row++)
        {
            double depth = CircuitLayout.RowDepth(row, _circuitFlight);
            var (leftX, leftY) = CircuitLayout.Project(-1, depth, cx, w, h, bank, drift);
            var (rightX, rightY) = CircuitLayout.Project(1, depth, cx, w, h, bank, drift);
            int rowBand = CircuitLayout.RowBand(row, n);
            (traces[rowBand] ??= new List<(Point A, Point B)>()).Add((new Point(leftX, leftY), new Point(rightX, rightY)));

            // Chip placement is keyed by a row identity derived from the flight. A row therefore
            // keeps the same chips as it scrolls, rather than being re-chosen every frame.
            long rowId = CircuitLayout.RowId(row, _circuitFlight);
            for (int col = 0; col < CircuitLayout.Lanes; col++)
            {
                if (!CircuitLayout.HasChip(rowId, col))
                {
                    continue;
                }
                int chipBand = CircuitLayout.ChipBand(col, rowId, n);
                // Chips are inset by 0.02 on each side of their lane, so neighbouring chips leave
                // a gap for the lane traces.
                var (startX, startY) = CircuitLayout.Project(CircuitLayout.Across(col) + 0.02, depth, cx, w, h, bank, drift);
                var (endX, _) = CircuitLayout.Project(CircuitLayout.Across(col + 1) - 0.02, depth, cx, w, h, bank, drift);
                double chipH = CircuitLayout.ChipHeight(endX - startX, sound.Level(chipBand));
                // The chip rises upward from its base point. Its width and height are floored at
                // 1, so a silent band or a far-away chip still shows.
                var rect = new Rect(startX, startY - chipH, Math.Max(1, endX - startX), Math.Max(1, chipH));
                (chips[chipBand] ??= new List<Rect>()).Add(rect);
                (chipTops[chipBand] ??= new List<(Point A, Point B)>()).Add((rect.TopLeft, rect.TopRight));
            }
        }

        // All traces share one alpha derived from the drawing detail, so lower detail or quality
        // gives fainter traces.
        double traceAlpha = CircuitLayout.TraceAlpha(DetailForDrawing);
        for (int band = 0; band < n; band++)
        {
            var list = traces[band];
            if (list is null)
            {
                continue;
            }
            var g = CircuitSegments(list);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[band], HaloAlpha(traceAlpha), HaloWidth(1.1)), g);
            }
            dc.DrawGeometry(null, Stroke(_colours[band], traceAlpha, 1.1), g);
        }

        // The chip fills come after every band's traces, so chips cover the lines beneath them.
        for (int band = 0; band < n; band++)
        {
            var rects = chips[band];
            if (rects is null)
            {
                continue;
            }
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                foreach (var rect in rects)
                {
                    ctx.BeginFigure(rect.TopLeft, true, true);
                    ctx.LineTo(rect.TopRight, true, false);
                    ctx.LineTo(rect.BottomRight, true, false);
                    ctx.LineTo(rect.BottomLeft, true, false);
                }
            }
            g.Freeze();
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[band], FillHaloAlpha(0.55), FillHaloWidth), g);
            }
            dc.DrawGeometry(Solid(_colours[band], 0.55), null, g);
        }

        // The chip top edges are stroked last and brighter, so each chip shows a lit lid above its
        // translucent body.
        for (int band = 0; band < n; band++)
        {
            var list = chipTops[band];
            if (list is null)
            {
                continue;
            }
            var g = CircuitSegments(list);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[band], HaloAlpha(0.9), HaloWidth(1.4)), g);
            }
            dc.DrawGeometry(null, Stroke(_colours[band], 0.9, 1.4), g);
        }

        double glowAlpha = CircuitLayout.GlowAlpha(sound.Loud);
        // The horizon glow is a flat ellipse half the width wide and 10 units tall, in band 16's
        // colour. With Halos off it is filled without a stroke.
        dc.DrawEllipse(Solid(_colours[16], glowAlpha),
            Halos ? Stroke(_colours[16], FillHaloAlpha(glowAlpha), FillHaloWidth) : null,
            new Point(cx, horizon), w / 2, 10);

        // Matches the PushClip at the start of the method.
        dc.Pop();
    }

    /// <summary>
    /// Psychedelic: two sets of band-coloured concentric rings around drifting centres,
    /// then spoke copies with trailing echoes and a dot at each spoke's end.
    /// </summary>
    private void DrawPsychedelic(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        for (int i = 0; i < n; i++)
        {
            _psyLevels[i] = sound.Level(i);
        }

        double t = _clock * (_reduce ? 0.3 : 1.0);
        double detail = DetailForDrawing;
        double radius = PsychedelicLayout.Radius(w, h);
        double midX = w / 2, midY = h / 2;

        int rings = PsychedelicLayout.RingCount(detail);

        // Two ring families, indexes 0 and 1, each drift around the middle with time and bass.
        var (ca, cb) = PsychedelicLayout.RingCentre(0, midX, midY, radius, t, sound.Bass);
        var (cc, cd) = PsychedelicLayout.RingCentre(1, midX, midY, radius, t, sound.Bass);

        // one stroked geometry per band holding every ring of both sets that falls on it
        for (int band = 0; band < n; band++)
        {
            var g = new StreamGeometry();
            var drawn = false;
            using (var ctx = g.Open())
            {
                for (int family = 0; family < 2; family++)
                {
                    var (cxSet, cySet) = family == 0 ? (ca, cb) : (cc, cd);
                    // For every band, each family's rings are scanned and only those that RingBand
                    // assigns to this band are kept. A band can therefore hold rings from both
                    // families in one stroke.
                    for (int r = 1; r <= rings; r++)
                    {
                        if (PsychedelicLayout.RingBand(r, rings, family, n) != band)
                        {
                            continue;
                        }

                        double rr = PsychedelicLayout.RingRadius(radius, r, rings, _psyLevels[band]);
                        // A ring whose radius is zero or less is left out. A band with no
                        // remaining rings is skipped before freezing.
                        if (rr <= 0)
                        {
                            continue;
                        }
                        drawn = true;

                        Circle(ctx, cxSet, cySet, rr, false);
                    }
                }
            }
            if (!drawn)
            {
                continue;
            }
            g.Freeze();

            var alpha = PsychedelicLayout.RingAlpha(_psyLevels[band]);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[band], HaloAlpha(alpha), HaloWidth(PsychedelicLayout.RingWidth)), g);
            }
            dc.DrawGeometry(null, Stroke(_colours[band], alpha, PsychedelicLayout.RingWidth), g);
        }

        int spokes = PsychedelicLayout.Symmetry(Symmetry);

        // Copies are capped at MaxCopies, so the index band * copies + copy always fits in the
        // end-tip arrays.
        int copies = Math.Min(PsychedelicLayout.MaxCopies, PsychedelicLayout.Copies(spokes));
        int trails = PsychedelicLayout.Trails(detail, copies, n, 1, Quality);
        int count = PsychedelicLayout.Points(detail, copies, n, trails, 1, Quality);
        double spokesMinor = radius;

        var wave = sound.Wave;

        // trails drawn oldest first, so the current pattern lands on top
        for (int trail = trails; trail >= 0; trail--)
        {
            var delayed = PsychedelicLayout.TrailClock(t, trail);
            var trailAlpha = PsychedelicLayout.TrailAlpha(trail);

            for (int band = 0; band < n; band++)
            {
                var level = _psyLevels[band];

                var g = new StreamGeometry();
                using (var ctx = g.Open())
                {
                    for (int copy = 0; copy < copies; copy++)
                    {
                        for (int k = 0; k <= count; k++)
                        {
                            // The position along each spoke runs from 0 to 1 in count steps, and
                            // each point also samples the wave at a position that depends on the
                            // band.
                            double angle = (double)k / count;

                            double waveValue = SpiralLayout.WaveAt(wave, PsychedelicLayout.WavePosition(angle, band));
                            var (px, py, _) = PsychedelicLayout.Point(midX, midY, spokesMinor, band, n, copy, spokes, delayed, angle, level, waveValue);
                            var p = new Point(px, py);
                            if (k == 0)
                            {
                                ctx.BeginFigure(p, false, false);
                            }
                            else
                            {
                                ctx.LineTo(p, true, true);
                            }

                            // the current pattern only: remember each copy's end tip
                            if (trail == 0 && k == count)
                            {
                                _psyEndX[band * copies + copy] = px;
                                _psyEndY[band * copies + copy] = py;
                            }
                        }
                    }
                }
                g.Freeze();
                double width = PsychedelicLayout.LineWidth(level);
                double alpha = PsychedelicLayout.Alpha(level) * trailAlpha;
                if (Halos)
                {
                    dc.DrawGeometry(null, Stroke(_colours[band], HaloAlpha(alpha), HaloWidth(width)), g);
                }
                dc.DrawGeometry(null, Stroke(_colours[band], alpha, width), g);
            }
        }

        // end markers: a filled dot at every band's spoke tips, in the band colour
        for (int band = 0; band < n; band++)
        {
            var level = _psyLevels[band];
            var markSize = PsychedelicLayout.MarkSize(spokesMinor, level);
            // Bands whose marker size comes out as zero or less get no dots at all.
            if (markSize <= 0)
            {
                continue;
            }

            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                for (int copy = 0; copy < copies; copy++)
                {
                    // Every copy's tip is filled from the positions stored during trail 0 of this
                    // same frame.
                    Circle(ctx, _psyEndX[band * copies + copy], _psyEndY[band * copies + copy], markSize, true);
                }
            }
            g.FillRule = FillRule.Nonzero;
            g.Freeze();
            double alpha = PsychedelicLayout.Alpha(level);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[band], FillHaloAlpha(alpha), FillHaloWidth), g);
            }
            dc.DrawGeometry(Solid(_colours[band], alpha), null, g);
        }
    }

    /// <summary>One full circle as a two-arc subpath.</summary>
    private static void Circle(StreamGeometryContext ctx, double x, double y, double r, bool filled)
    {
        // A single arc whose end point equals its start point draws nothing, so the circle is made
        // of two half-circle arcs: from the right-hand point to the left-hand point, and back
        // again.
        var size = new Size(r, r);
        // The filled flag lets callers use the same helper both for stroked rings and for solid
        // dots.
        ctx.BeginFigure(new Point(x + r, y), filled, true);
        ctx.ArcTo(new Point(x - r, y), size, 0, false, SweepDirection.Clockwise, true, false);
        ctx.ArcTo(new Point(x + r, y), size, 0, false, SweepDirection.Clockwise, true, false);
    }

    /// <summary>
    /// A plain list of open line segments as one frozen geometry, stroked in one pass.
    /// </summary>
    private static StreamGeometry CircuitSegments(
        List<(Point A, Point B)> segments)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // Each segment is its own open figure, so the segments never join and one pen strokes
            // them all.
            foreach (var (a, b) in segments)
            {
                ctx.BeginFigure(a, false, false);
                ctx.LineTo(b, true, false);
            }
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Advances the blooms once per draw; a paused clock never spawns or ages anything.
    /// </summary>
    private void StepFlowers(VisualSound sound, double dt)
    {
        // Flowers only age and spawn while Flowers is the mode and time has actually advanced. A
        // zero step leaves the blooms exactly as they were.
        if (Mode != VisualsMode.Flowers || dt <= 0)
        {
            return;
        }
        // The number of bands is passed so new blooms can be given a band inside the colour range.
        _flowerState.Step(dt, _colours.Length, sound.BeatFired, sound.Loud, FlowersLayout.DefaultCount);
    }

    /// <summary>
    /// Flowers: daisy blooms bucketed by band - one filled and outlined petal geometry per
    /// band, plus one shared geometry for the grey flower hearts.
    /// </summary>
    private void DrawFlowers(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        double t = _clock * (_reduce ? 0.3 : 1.0);
        double radius = FlowersLayout.Radius(w, h);
        var blooms = _flowerState.Blooms;

        // Clips to the element, because blooms placed near the edges can spill past them. It is
        // popped at the end of the method.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
        for (int b = 0; b < n; b++)
        {
            _flowerBandUsed[b] = false;
            _flowerPetals[b] = null;
        }
        foreach (var bloom in blooms)
        {
            // A bloom counts as visible only when its fade, computed from its age over its life,
            // is above FadeFloor. Bands outside [0, n) are ignored.
            var visible = FlowersLayout.Fade(FlowersLayout.Progress(bloom.Age, bloom.Life)) > FlowersLayout.FadeFloor;
            if (visible && bloom.Band >= 0 && bloom.Band < n)
            {
                _flowerBandUsed[bloom.Band] = true;
            }
        }

        bool any = false;
        // The hearts of all blooms, whatever their band, go into one geometry that stays open
        // while the per-band petal geometries are built.
        var hearts = new StreamGeometry();
        using (var hc = hearts.Open())
        {
            for (int b = 0; b < n; b++)
            {
                if (!_flowerBandUsed[b])
                {
                    continue;
                }
                var level = sound.Level(b);
                var petals = new StreamGeometry();
                using (var ctx = petals.Open())
                {
                    foreach (var bloom in blooms)
                    {
                        if (bloom.Band != b)
                        {
                            continue;
                        }
                        double progress = FlowersLayout.Progress(bloom.Age, bloom.Life);
                        double fade = FlowersLayout.Fade(progress);
                        if (fade <= FlowersLayout.FadeFloor)
                        {
                            continue;
                        }
                        double opening = FlowersLayout.Opening(progress);
                        // Bloom positions are fractions of the element, so they scale with its
                        // size.
                        double cx = bloom.X * w, cy = bloom.Y * h;
                        double bloomR = FlowersLayout.Size(radius, level, opening, fade);
                        double turn = FlowersLayout.Turn(bloom.Angle, t);

                        int petalCount = FlowersLayout.DaisyPetals(bloom.Petals);
                        double width = FlowersLayout.DaisyWidth(bloomR);
                        var center = new Point(cx, cy);
                        for (int i = 0; i < petalCount; i++)
                        {
                            double angle = FlowersLayout.PetalAngle(turn, i, petalCount);
                            var curve = FlowersLayout.Petal(cx, cy, angle, bloomR, width, false);
                            // Petal can return no curve, and those petals are skipped.
                            if (curve is null)
                            {
                                continue;
                            }
                            var q = curve.GetValueOrDefault();
                            // Each petal is a closed, filled figure that starts at the centre. One
                            // quadratic goes through the left control point to the tip, and a
                            // second goes through the right control point back to the centre.
                            ctx.BeginFigure(center, true, true);
                            ctx.QuadraticBezierTo(new Point(q.LeftX, q.LeftY), new Point(q.TipX, q.TipY), true, true);
                            ctx.QuadraticBezierTo(new Point(q.RightX, q.RightY), center, true, true);
                        }
                        Circle(hc, cx, cy, FlowersLayout.CentreRadius(bloomR), true);
                        any = true;
                    }
                }
                petals.FillRule = FillRule.Nonzero;
                petals.Freeze();
                _flowerPetals[b] = petals;
            }
        }

        // All bands are filled first, then all are outlined in a second loop, so every outline
        // lies above every band's fill where blooms overlap.
        for (int b = 0; b < n; b++)
        {
            var geo = _flowerPetals[b];
            if (geo is null)
            {
                continue;
            }
            var level = sound.Level(b);
            var fillAlpha = FlowersLayout.FillAlpha(level);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[b], FillHaloAlpha(fillAlpha), FillHaloWidth), geo);
            }
            dc.DrawGeometry(Solid(_colours[b], fillAlpha), null, geo);
        }

        for (int b = 0; b < n; b++)
        {
            var geo = _flowerPetals[b];
            if (geo is null)
            {
                continue;
            }
            var level = sound.Level(b);
            var outlineAlpha = FlowersLayout.OutlineAlpha(level);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[b], HaloAlpha(outlineAlpha), HaloWidth(FlowersLayout.OutlineWidth)), geo);
            }
            dc.DrawGeometry(null, Stroke(_colours[b], outlineAlpha, FlowersLayout.OutlineWidth), geo);
        }

        // The hearts are drawn last, over every petal, and only if at least one bloom was drawn.
        // Their grey shade depends on Light.
        if (any)
        {
            hearts.FillRule = FillRule.Nonzero;
            hearts.Freeze();
            byte centreGrey = (byte)Math.Round(FlowersLayout.HeartGrey(Light) * 255);
            var heartColor = Color.FromRgb(centreGrey, centreGrey, centreGrey);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(heartColor, FillHaloAlpha(FlowersLayout.HeartAlpha), FillHaloWidth), hearts);
            }
            dc.DrawGeometry(Solid(heartColor, FlowersLayout.HeartAlpha), null, hearts);
        }

        // Matches the PushClip at the start of the method.
        dc.Pop();
    }

    /// <summary>
    /// Advances the forest scene - rain, wind, lightning sheet and bolts - once per draw.
    /// </summary>
    private void StepForest(VisualSound sound, double dt, double realDt, double time)
    {
        if (Mode != VisualsMode.Forest || dt <= 0)
        {
            return;
        }
        // The forest receives both the slowed step and the real step, plus the beat and the
        // reduced-motion flag. Its rain and lightning can therefore use different clocks.
        _forest.Step(dt, realDt, time, sound.BeatFired, sound.BeatStrength, _reduce, _colours.Length);
    }

    /// <summary>
    /// Forest: a storm over a row of swaying conifers - a lightning sheet in the sky,
    /// the ground, band-coloured trees, rain and lightning bolts.
    /// </summary>
    private void DrawForest(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        double t = _clock * (_reduce ? 0.3 : 1.0);
        double detail = DetailForDrawing;
        double cy = ForestLayout.GroundY(h);
        double radius = ForestLayout.Radius(w, h);

        // the lightning sheet: a white radial glow above the ground, fading outward.
        if (ForestLayout.SheetShows(_forest.Sheet))
        {
            var sheetCentre = new Point(_forest.SheetX * w, ForestLayout.SheetY(h));
            double sheetR = ForestLayout.SheetReach(radius);
            var core = Color.FromArgb((byte)Math.Round(Math.Clamp(ForestLayout.SheetAlpha(_forest.Sheet), 0.0, 1.0) * 255), 255, 255, 255);
            var fade = Color.FromArgb(0, 255, 255, 255);
            // The brush fades radially from white at the sheet's alpha to fully transparent white,
            // centred on the sheet's x (a fraction of the width) in absolute coordinates.
            var sheet = new RadialGradientBrush(core, fade)
            {
                MappingMode = BrushMappingMode.Absolute,
                Center = sheetCentre,
                GradientOrigin = sheetCentre,
                RadiusX = sheetR,
                RadiusY = sheetR,
            };
            sheet.Freeze();
            dc.DrawRectangle(sheet, null, new Rect(0, 0, w, cy));
        }

        // The ground uses a fixed green, lighter in light mode, drawn almost opaque from the
        // ground line to the bottom.
        var ground = Light ? Color.FromRgb(115, 140, 89) : Color.FromRgb(13, 23, 13);
        dc.DrawRectangle(Solid(ground, 0.95), null, new Rect(0, cy, w, Math.Max(0, h - cy)));

        // The tree count is capped at MaxTrees, so the per-tree arrays are never overrun.
        int trees = Math.Min(ForestLayout.MaxTrees, ForestLayout.TreeCount(ForestLayout.DefaultCount));
        double wind = ForestLayout.Wind(t, sound.Mids);
        for (int j = 0; j < trees; j++)
        {
            double x = ForestLayout.TreeX(j, trees, w);
            int band = ForestLayout.TreeBand(j, n);
            double level = sound.Level(band);
            double th = ForestLayout.TreeHeight(j, h, level);
            double lean = ForestLayout.Lean(wind, j);

            var tree = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (var ctx = tree.Open())
            {
                var (topX, topY) = ForestLayout.TrunkTop(x, cy, th, lean);
                // The trunk is an open, unfilled figure, so it shows only in the outline pass.
                // Each tier that follows is a closed, filled triangle.
                ctx.BeginFigure(new Point(x, cy), false, false);
                ctx.LineTo(new Point(topX, topY), true, false);
                for (int i = 0; i < ForestLayout.Tiers; i++)
                {
                    var (leftX, leftY, apexX, apexY, rightX, rightY) = ForestLayout.Tier(i, x, cy, th, lean, level);
                    ctx.BeginFigure(new Point(leftX, leftY), true, true);
                    ctx.LineTo(new Point(apexX, apexY), true, false);
                    ctx.LineTo(new Point(rightX, rightY), true, false);
                }
            }
            tree.Freeze();
            _forestTrees[j] = tree;
            _forestTreeBands[j] = band;
        }

        // fill pass across all trees first
        for (int j = 0; j < trees; j++)
        {
            var geo = _forestTrees[j];
            if (geo is null)
            {
                continue;
            }
            int band = _forestTreeBands[j];
            var alpha = ForestLayout.TreeAlpha(sound.Level(band));
            // Trees whose alpha is 0.003 or less are skipped in both passes, with the same test.
            if (alpha <= 0.003)
            {
                continue;
            }
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[band], FillHaloAlpha(alpha), FillHaloWidth), geo);
            }
            dc.DrawGeometry(Solid(_colours[band], alpha), null, geo);
        }

        // outline pass over the same geometries second
        for (int j = 0; j < trees; j++)
        {
            var geo = _forestTrees[j];
            if (geo is null)
            {
                continue;
            }
            int band = _forestTreeBands[j];
            var alpha = ForestLayout.TreeAlpha(sound.Level(band));
            if (alpha <= 0.003)
            {
                continue;
            }
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[band], HaloAlpha(alpha), HaloWidth(ForestLayout.TreeLineWidth)), geo);
            }
            dc.DrawGeometry(null, Stroke(_colours[band], alpha, ForestLayout.TreeLineWidth), geo);
            // After its outline is drawn, the tree's entry is cleared, so the cache holds nothing
            // for the next frame to pick up by mistake.
            _forestTrees[j] = null;
        }

        // rain
        int drops = ForestLayout.Drops(detail, 1);
        double fall = ForestLayout.Fall(_clock, sound.Loud);
        var rain = new StreamGeometry();
        using (var ctx = rain.Open())
        {
            for (int i = 0; i < drops; i++)
            {
                var (tailX, tailY, tipX, tipY) = ForestLayout.Drop(i, fall, wind, w, cy, detail);
                ctx.BeginFigure(new Point(tailX, tailY), false, false);
                ctx.LineTo(new Point(tipX, tipY), true, false);
            }
        }
        rain.Freeze();
        var rainColor = Light ? Color.FromRgb(77, 102, 153) : Color.FromRgb(153, 191, 255);
        // All rain shares one thin, faint stroke in a fixed blue that is darker in light mode.
        dc.DrawGeometry(null, Stroke(rainColor, 0.35, 1.0), rain);

        // lightning: every bolt with remaining life, in its band colour with a white core
        for (int slot = 0; slot < _forest.BoltCount; slot++)
        {
            var bolt = _forest.Bolt(slot);
            var fade = ForestLayout.BoltFade(bolt.Age);
            // A bolt is skipped once its fade drops to 0.003 or less, or when it has fewer than
            // two points, since that is too few to form a line.
            if (fade <= 0.003 || bolt.Count < 2)
            {
                continue;
            }
            var path = new StreamGeometry();
            using (var ctx = path.Open())
            {
                // Bolt points are stored as fractions of the element and scaled to pixels here.
                ctx.BeginFigure(new Point(bolt.X[0] * w, bolt.Y[0] * h), false, false);
                for (int p = 1; p < bolt.Count; p++)
                {
                    ctx.LineTo(new Point(bolt.X[p] * w, bolt.Y[p] * h), true, false);
                }
            }
            path.Freeze();
            // The band is wrapped into [0, n) even when it is negative. With band -1 and n = 8,
            // ((-1 % 8) + 8) % 8 gives 7.
            var bandColor = _colours[((bolt.Band % n) + n) % n];
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(bandColor, HaloAlpha(fade), HaloWidth(3.0)), path);
            }
            // A 3-unit stroke in the band colour is drawn first, then a 1.2-unit white stroke over
            // the same path, which leaves a bright core with coloured edges.
            dc.DrawGeometry(null, Stroke(bandColor, fade, 3.0), path);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(Colors.White, HaloAlpha(fade), HaloWidth(1.2)), path);
            }
            dc.DrawGeometry(null, Stroke(Colors.White, fade, 1.2), path);
        }
    }

    /// <summary>
    /// Advances the lava field once per draw; a paused clock never moves the blobs.
    /// </summary>
    private void StepLava(VisualSound sound, double dt)
    {
        if (Mode != VisualsMode.Lava || dt <= 0)
        {
            return;
        }
        // The lava receives the snapshot's Shown data along with the slowed step.
        _lavaState.Step(dt, sound.Shown);
    }

    /// <summary>
    /// Lava: a rounded glass shell holding a clipped blob field (soft body and core per
    /// band) over a base bar that glows with the bass.
    /// </summary>
    private void DrawLava(DrawingContext dc, VisualSound sound, double w, double h)
    {
        // The blob count is the smallest of the colour count, the simulation's blob count and the
        // scratch array length, so every index below is valid in all three.
        int count = Math.Min(_colours.Length, Math.Min(_lavaState.Count, _lavaBlobs.Length));
        // A single blob, or an empty element, draws nothing at all, not even the glass.
        if (count < 2 || w <= 0 || h <= 0)
        {
            return;
        }

        double shellW = LavaLayout.GlassWidth(w, h);
        double shellH = LavaLayout.GlassHeight(h);
        double left = LavaLayout.GlassLeft(w, shellW);
        double top = LavaLayout.GlassTop(h, shellH);
        double corner = LavaLayout.GlassCorner(shellW);
        var glassRect = new Rect(left, top, shellW, shellH);

        // thin grey glass outline
        byte grey = (byte)Math.Round(LavaLayout.GlassGrey(Light) * 255.0);
        var glassColor = Color.FromRgb(grey, grey, grey);
        if (Halos)
        {
            // The glass outline is drawn before the clip is pushed, so its halo can spread outside
            // the shell.
            dc.DrawRoundedRectangle(null, Stroke(glassColor, HaloAlpha(LavaLayout.GlassAlpha), HaloWidth(LavaLayout.GlassLine)), glassRect, corner, corner);
        }
        dc.DrawRoundedRectangle(null, Stroke(glassColor, LavaLayout.GlassAlpha, LavaLayout.GlassLine), glassRect, corner, corner);

        for (int i = 0; i < count; i++)
        {
            // The blob layout for this frame is computed in one pass from each blob's phase and
            // level, so the two drawing passes below read identical positions.
            _lavaBlobs[i] = LavaLayout.Blob(i, count, _lavaState.Phase(i), sound.Level(i), left, top, shellW, shellH);
        }

        // every blob shares one clip region so the soft bodies and cores stay inside the
        // shell - one push/pop pair for the whole pass
        var clip = new RectangleGeometry(glassRect, corner, corner);
        clip.Freeze();
        // The clip is rounded like the glass, so blobs are cut off at the shell's curved corners.
        dc.PushClip(clip);

        for (int i = 0; i < count; i++)
        {
            var blob = _lavaBlobs[i];
            var softAlpha = LavaLayout.SoftAlpha(sound.Level(i));
            var center = new Point(blob.X, blob.Y);
            if (Halos)
            {
                dc.DrawEllipse(null, Stroke(_colours[i], FillHaloAlpha(softAlpha), FillHaloWidth), center, blob.SoftRadiusX, blob.SoftRadiusY);
            }
            dc.DrawEllipse(Solid(_colours[i], softAlpha), null, center, blob.SoftRadiusX, blob.SoftRadiusY);
        }
        // The cores are drawn in a second loop, after every soft body, so no soft body can cover
        // another blob's core.
        for (int i = 0; i < count; i++)
        {
            var blob = _lavaBlobs[i];
            var coreAlpha = LavaLayout.CoreAlpha(sound.Level(i));
            var center = new Point(blob.X, blob.Y);
            if (Halos)
            {
                dc.DrawEllipse(null, Stroke(_colours[i], FillHaloAlpha(coreAlpha), FillHaloWidth), center, blob.Radius, blob.CoreRadiusY);
            }
            dc.DrawEllipse(Solid(_colours[i], coreAlpha), null, center, blob.Radius, blob.CoreRadiusY);
        }
        // The clip is popped before the base bar, so the bar is not clipped to the glass.
        dc.Pop();

        // the base bar in the third palette colour, its alpha following the bass
        var (baseX, baseY, baseW, baseH) = LavaLayout.Base(left, top, shellW, shellH);
        var baseRect = new Rect(baseX, baseY, Math.Max(0, baseW), Math.Max(0, baseH));
        // The base band index is taken modulo the colour count, so it stays valid whatever
        // BaseBand is.
        var baseColor = _colours[LavaLayout.BaseBand % _colours.Length];
        var baseAlpha = LavaLayout.BaseAlpha(sound.Bass);
        if (Halos)
        {
            dc.DrawRoundedRectangle(null, Stroke(baseColor, FillHaloAlpha(baseAlpha), FillHaloWidth), baseRect, LavaLayout.BaseCorner, LavaLayout.BaseCorner);
        }
        dc.DrawRoundedRectangle(Solid(baseColor, baseAlpha), null, baseRect, LavaLayout.BaseCorner, LavaLayout.BaseCorner);
    }

    /// <summary>
    /// Advances the maze board once per draw; a paused clock only advances it while the
    /// board is still empty, so the first frame always has a maze.
    /// </summary>
    private void StepMaze(VisualSound sound, double dt)
    {
        // Outside Maze mode nothing happens. While paused, the board advances only if it is still
        // empty, which lets a first maze be generated with a zero step.
        if (Mode != VisualsMode.Maze || (dt <= 0 && !_maze.IsEmpty))
        {
            return;
        }
        _maze.Advance(dt, sound.Bass, sound.Loud);
    }

    private void DrawMaze(DrawingContext dc, VisualSound sound, double w, double h)
    {
        // The maze can be empty here when Maze was selected after the last Draw. A zero step then
        // builds the board without moving anything.
        if (_maze.IsEmpty)
        {
            _maze.Advance(0, sound.Bass, sound.Loud);
        }

        int bandCount = _colours.Length;
        for (int i = 0; i < bandCount; i++)
        {
            _mazeLevels[i] = sound.Level(i);
        }

        double cell = MazeLayout.Cell(w, h);
        // A cell size of zero or less, which can happen in a tiny element, ends the scene before
        // any wall is built.
        if (cell <= 0)
        {
            return;
        }
        double left = MazeLayout.Left(w, cell);
        double top = MazeLayout.Top(h, cell);
        double t = _clock * (_reduce ? 0.3 : 1.0);

        // walls are cached per maze build and window size, one geometry per band
        if (_mazeWallBuild != _maze.Builds || _mazeWallW != w || _mazeWallH != h)
        {
            MazeBuildWalls(bandCount, cell, left, top, w, h);
        }
        // The wall width is floored at 0.5, so walls stay visible in small cells.
        double wallWidth = Math.Max(0.5, MazeLayout.WallWidth(cell));
        for (int i = 0; i < bandCount; i++)
        {
            var g = _mazeWalls[i];
            if (g is null)
            {
                continue;
            }
            var level = _mazeLevels[i];
            var alpha = MazeLayout.WallAlpha(level);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[i], HaloAlpha(alpha), HaloWidth(wallWidth)), g);
            }
            dc.DrawGeometry(null, Stroke(_colours[i], alpha, wallWidth), g);
        }

        // pellets: one geometry of full circles per band that still has any
        for (int i = 0; i < bandCount; i++)
        {
            // Pellets are not cached, because eaten pellets disappear as the board advances. They
            // are grouped by the same WallBand mapping as the walls, so a cell's pellet matches
            // the colour of nearby walls.
            var size = MazeLayout.PelletSize(cell, _mazeLevels[i]);
            var g = new StreamGeometry();
            var any = false;
            using (var ctx = g.Open())
            {
                for (int cy = 0; cy < MazeBoard.Rows; cy++)
                {
                    for (int cx = 0; cx < MazeBoard.Cols; cx++)
                    {
                        if (MazeLayout.WallBand(cx, cy, bandCount) != i || !_maze.HasPellet(cx, cy))
                        {
                            continue;
                        }
                        // Pellets sit at cell centres. Cell (cx, cy) maps to left + (cx + 0.5) *
                        // cell and top + (cy + 0.5) * cell.
                        Circle(ctx, left + (cx + 0.5) * cell, top + (cy + 0.5) * cell, size, true);
                        any = true;
                    }
                }
            }
            // A band with no remaining pellets skips both its fill and its halo.
            if (!any)
            {
                continue;
            }
            g.Freeze();
            var alpha = MazeLayout.PelletAlpha(_mazeLevels[i]);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[i], FillHaloAlpha(alpha), FillHaloWidth), g);
            }
            dc.DrawGeometry(Solid(_colours[i], alpha), null, g);
        }

        var m = _maze.Muncher;
        double pacCx = left + MazeLayout.WalkerX(m) * cell;
        double pacCy = top + MazeLayout.WalkerY(m) * cell;
        double mr = MazeLayout.MuncherRadius(cell);
        // The mouth angles come from the heading and the mouth opening. The wedge runs from the
        // centre out to the start angle, and then along the arc to the end angle.
        var (start, end) = MazeLayout.MuncherArc(MazeLayout.Heading(m), _maze.Mouth);
        var pacman = new StreamGeometry();
        using (var ctx = pacman.Open())
        {
            ctx.BeginFigure(new Point(pacCx, pacCy), true, true);
            ctx.LineTo(new Point(pacCx + mr * Math.Cos(start), pacCy + mr * Math.Sin(start)), true, false);
            // The large-arc flag is set when the body spans more than half a turn. If start is 0.3
            // and end is 2π - 0.3, the span is about 5.68, which is more than π, so the long way
            // round is drawn.
            ctx.ArcTo(new Point(pacCx + mr * Math.Cos(end), pacCy + mr * Math.Sin(end)),
                new Size(mr, mr), 0, (end - start) > Math.PI, SweepDirection.Clockwise, true, false);
        }
        pacman.Freeze();
        if (Halos)
        {
            dc.DrawGeometry(null, Stroke(MazeYellow, FillHaloAlpha(1.0), FillHaloWidth), pacman);
        }
        dc.DrawGeometry(Solid(MazeYellow, 1.0), null, pacman);

        // ghosts - a dome, straight flanks and three scalloped hem bumps, in band colour,
        // with two white eyes each.
        var gr = MazeLayout.GhostRadius(cell);
        // One white brush is shared by every ghost's eyes.
        var eyeBrush = Solid(Colors.White, 1.0);
        for (int i = 0; i < MazeBoard.GhostCount; i++)
        {
            var gh = _maze.Ghost(i);
            double gcx = left + MazeLayout.WalkerX(gh) * cell;
            double gcy = top + MazeLayout.WalkerY(gh) * cell;
            double domeY = MazeLayout.GhostDomeY(gcy, gr);
            double bottom = MazeLayout.GhostBottom(gcy, gr);
            var body = new StreamGeometry();
            using (var ctx = body.Open())
            {
                // The dome is a half-circle arc from the left flank over the top to the right
                // flank. Because the figure is closed, the final hem point joins back to the
                // start, which forms the left flank.
                ctx.BeginFigure(new Point(gcx - gr, domeY), true, true);
                ctx.ArcTo(new Point(gcx + gr, domeY), new Size(gr, gr), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(gcx + gr, bottom), true, false);
                for (int b = 0; b < MazeLayout.HemWaves; b++)
                {
                    double x0 = MazeLayout.HemX(gcx, gr, b);
                    double x1 = MazeLayout.HemX(gcx, gr, b + 1);
                    // Each hem bump's control point moves with the slowed time, so the hem
                    // ripples. The bumps run between successive HemX positions along the bottom.
                    double controlY = MazeLayout.HemControlY(bottom, gr, t, b);
                    ctx.QuadraticBezierTo(new Point((x0 + x1) / 2, controlY), new Point(x1, bottom), true, false);
                }
            }
            body.Freeze();
            // The ghost's band is wrapped into [0, bandCount), so a negative band still picks a
            // valid colour.
            var color = _colours[((gh.Band % bandCount) + bandCount) % bandCount];
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(color, FillHaloAlpha(0.9), FillHaloWidth), body);
            }
            dc.DrawGeometry(Solid(color, 0.9), null, body);

            double eyeDx = MazeLayout.EyeOffsetX(gr), eyeY = gcy - MazeLayout.EyeOffsetY(gr);
            double eyeR = MazeLayout.EyeRadius(gr);
            dc.DrawEllipse(eyeBrush, null, new Point(gcx - eyeDx, eyeY), eyeR, eyeR);
            dc.DrawEllipse(eyeBrush, null, new Point(gcx + eyeDx, eyeY), eyeR, eyeR);
        }
    }

    /// <summary>
    /// Rebuilds the cached wall geometries: links to the right and down plus pillars,
    /// one geometry per band.
    /// </summary>
    private void MazeBuildWalls(int bandCount, double cell, double left, double top, double w, double h)
    {
        // The cache key is stored before building, so the caller's check stays false until the
        // next regeneration or resize.
        _mazeWallBuild = _maze.Builds;
        _mazeWallW = w;
        _mazeWallH = h;
        double r = MazeLayout.PillarRadius(cell);
        for (int i = 0; i < bandCount; i++)
        {
            var g = new StreamGeometry();
            var any = false;
            using (var ctx = g.Open())
            {
                for (int cy = 0; cy < MazeBoard.Rows; cy++)
                {
                    for (int cx = 0; cx < MazeBoard.Cols; cx++)
                    {
                        if (MazeLayout.WallBand(cx, cy, bandCount) != i || !_maze.IsWall(cx, cy))
                        {
                            continue;
                        }
                        var p = new Point(left + (cx + 0.5) * cell, top + (cy + 0.5) * cell);
                        // Only links to the right and downward are drawn, so each link between two
                        // wall cells is drawn once, from the left or upper cell, rather than
                        // twice.
                        if (MazeLayout.LinksRight(_maze, cx, cy))
                        {
                            ctx.BeginFigure(p, false, false);
                            ctx.LineTo(new Point(p.X + cell, p.Y), true, false);
                            any = true;
                        }
                        if (MazeLayout.LinksDown(_maze, cx, cy))
                        {
                            ctx.BeginFigure(p, false, false);
                            ctx.LineTo(new Point(p.X, p.Y + cell), true, false);
                            any = true;
                        }
                        // Pillars are stroked circles at wall cell centres where MazeLayout.Pillar
                        // says one belongs. Their radius comes from the cell size.
                        if (MazeLayout.Pillar(_maze, cx, cy))
                        {
                            Circle(ctx, p.X, p.Y, r, false);
                            any = true;
                        }
                    }
                }
            }
            if (any)
            {
                g.Freeze();
            }
            // A band with no figures stores null rather than an empty geometry, so DrawMaze skips
            // it entirely.
            _mazeWalls[i] = any ? g : null;
        }
    }

    /// <summary>
    /// Advances the ocean once per draw; a paused clock never moves it.
    /// </summary>
    private void StepOcean(VisualSound sound, double dt)
    {
        if (Mode != VisualsMode.Ocean || dt <= 0)
        {
            return;
        }
        // The ocean receives the snapshot's Shown data and its loudness, along with the slowed
        // step.
        _ocean.Step(dt, sound.Shown, sound.Loud);
    }

    /// <summary>
    /// Ocean: a sun behind one coloured wave line per band, foam spray in the band colours,
    /// and seven grey rocks outlined in a palette colour.
    /// </summary>
    private void DrawOcean(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        double t = _clock * (_reduce ? 0.3 : 1.0);
        double radius = OceanLayout.Radius(w, h);
        double detail = DetailForDrawing;

        // the sun, behind the water and every rock
        double sizeSun = OceanLayout.SunRadius(radius, sound.Bass);
        // The sun is drawn first, so the waves and rocks paint over it. It is skipped when its
        // size is zero or less.
        if (sizeSun > 0)
        {
            // In light mode the sun takes a palette colour. Otherwise it is a fixed light grey.
            var sunColor = Light ? _colours[OceanLayout.SunBand] : Color.FromRgb(0xe6, 0xe6, 0xe6);
            var sunCenter = new Point(OceanLayout.SunX(w), OceanLayout.SunY(h));
            if (Halos)
            {
                dc.DrawEllipse(null, Stroke(sunColor, FillHaloAlpha(0.8), FillHaloWidth), sunCenter, sizeSun, sizeSun);
            }
            dc.DrawEllipse(Solid(sunColor, 0.8), null, sunCenter, sizeSun, sizeSun);
        }

        int segments = OceanLayout.Points(n, 1);
        var wave = sound.Wave;
        for (int band = 0; band < n; band++)
        {
            var level = sound.Level(band);
            var alpha = OceanLayout.WaveAlpha(level);
            // Bands whose wave alpha is 0.003 or less are skipped before any geometry is built.
            // Foam uses the same test below.
            if (alpha <= 0.003)
            {
                continue;
            }
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                for (int k = 0; k <= segments; k++)
                {
                    double p = (double)k / segments;
                    // The wave shape is sampled from the snapshot's wave at a position offset by
                    // band, so each line carries a different part of the waveform.
                    double shape = SpiralLayout.WaveAt(wave, OceanLayout.WavePosition(p, band));
                    var (px, py) = OceanLayout.WavePoint(band, n, k, segments, w, h, t, level, shape);
                    var point = new Point(px, py);
                    if (k == 0)
                    {
                        ctx.BeginFigure(point, false, false);
                    }
                    else
                    {
                        ctx.LineTo(point, true, false);
                    }
                }
            }
            g.Freeze();
            double width = Math.Max(0.5, OceanLayout.WaveWidth(detail, level));
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[band], HaloAlpha(alpha), HaloWidth(width)), g);
            }
            dc.DrawGeometry(null, Stroke(_colours[band], alpha, width), g);
        }

        // each band's foam spray in its wave colour - one geometry per band with dots
        var foam = _ocean.Foam;
        for (int band = 0; band < n; band++)
        {
            var alpha = OceanLayout.WaveAlpha(sound.Level(band));
            if (alpha <= 0.003)
            {
                continue;
            }
            // The geometry and its context are created only when a band's first live foam dot is
            // found, so bands without foam allocate nothing.
            StreamGeometry? dots = null;
            StreamGeometryContext? ctx = null;
            for (int d = 0; d < foam.Length; d++)
            {
                if (foam[d].Band != band)
                {
                    continue;
                }
                var diameter = OceanLayout.SprayRadius(foam[d].Age, foam[d].Life);
                if (diameter <= 0)
                {
                    continue;
                }
                dots ??= new StreamGeometry() { FillRule = FillRule.Nonzero };
                ctx ??= dots.Open();
                Circle(ctx, foam[d].X * w, foam[d].Y * h, diameter, true);
            }
            if (ctx is not null && dots is not null)
            {
                // Without a using block, the context has to be closed explicitly before the
                // geometry is frozen and drawn.
                ctx.Close();
                dots.Freeze();
                if (Halos)
                {
                    dc.DrawGeometry(null, Stroke(_colours[band], FillHaloAlpha(alpha), FillHaloWidth), dots);
                }
                dc.DrawGeometry(Solid(_colours[band], alpha), null, dots);
            }
        }

        // seven rocks as one geometry, filled grey then outlined
        var rocks = new StreamGeometry() { FillRule = FillRule.Nonzero };
        using (var ctx = rocks.Open())
        {
            for (int r = 0; r < OceanLayout.RockCount; r++)
            {
                var (rx, ry, rxs, rys) = OceanLayout.Rock(r, w, h);
                OceanEllipse(ctx, rx, ry, rxs, rys);
            }
        }
        rocks.Freeze();

        var rockGrey = (byte)Math.Round(OceanLayout.StoneGrey(Light) * 255);
        dc.DrawGeometry(Solid(Color.FromRgb(rockGrey, rockGrey, rockGrey), 0.95), null, rocks);

        // The rock outline's alpha follows the highs, and its colour is the palette entry at
        // OceanLayout.EdgeBand.
        var borderAlpha = OceanLayout.EdgeAlpha(sound.Highs);
        var borderColor = _colours[OceanLayout.EdgeBand];
        if (Halos)
        {
            dc.DrawGeometry(null, Stroke(borderColor, HaloAlpha(borderAlpha), HaloWidth(1.0)), rocks);
        }
        dc.DrawGeometry(null, Stroke(borderColor, borderAlpha, 1.0), rocks);
    }

    /// <summary>
    /// One ellipse as a closed two-arc subpath; skipped when either radius is not positive.
    /// </summary>
    private static void OceanEllipse(StreamGeometryContext ctx, double x, double y, double rx, double ry)
    {
        // An ellipse with a radius of zero or less adds no figure, so a degenerate rock is simply
        // missing from the shared geometry.
        if (rx <= 0 || ry <= 0)
        {
            return;
        }
        var size = new Size(rx, ry);
        ctx.BeginFigure(new Point(x + rx, y), true, true);
        // As with Circle, two half-ellipse arcs are needed, because one arc cannot begin and end
        // at the same point.
        ctx.ArcTo(new Point(x - rx, y), size, 0, false, SweepDirection.Clockwise, true, false);
        ctx.ArcTo(new Point(x + rx, y), size, 0, false, SweepDirection.Clockwise, true, false);
    }

    /// <summary>
    /// Advances the asteroids once per draw; a paused clock never moves or fires anything.
    /// </summary>
    private void StepSpaceRocks(VisualSound sound, double dt)
    {
        if (Mode != VisualsMode.SpaceRocks || dt <= 0)
        {
            return;
        }
        // The rocks receive the band count, the beat, the mids and the loudness. The last argument
        // is fixed at 1.0.
        _rockState.Step(dt, _colours.Length, sound.BeatFired, sound.Mids, sound.Loud, 1.0);
    }

    /// <summary>
    /// Space rocks: rock outlines, the ship at the centre and its shots, all stroked in
    /// one grey geometry.
    /// </summary>
    private void DrawSpaceRocks(DrawingContext dc, VisualSound sound, double w, double h)
    {
        // Clips to the element, because rocks near the edges can extend beyond it. It is popped
        // after the single stroke.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
        var lines = new StreamGeometry();
        using (var ctx = lines.Open())
        {
            foreach (var item in _rockState.Rocks)
            {
                // The iteration variable is copied because Vertex takes its rock by ref, and C#
                // does not allow a foreach variable to be passed by ref.
                var rock = item;
                // Shapes with fewer than three sides cannot form an outline and are skipped.
                if (rock.Sides < 3)
                {
                    continue;
                }
                var (startX, startY) = SpaceRocksLayout.Vertex(ref rock, 0, w, h);
                ctx.BeginFigure(new Point(startX, startY), false, true);
                // Vertices 0 through Sides are visited, one more than the side count, and the
                // figure is also closed, so the outline ends back at its start.
                for (int v = 1; v <= rock.Sides; v++)
                {
                    var (x, y) = SpaceRocksLayout.Vertex(ref rock, v, w, h);
                    ctx.LineTo(new Point(x, y), true, true);
                }
            }

            double cx = w / 2, cy = h / 2;
            // The ship stays at the centre and its size grows with the bass. Its three corners
            // rotate with the simulated ship angle.
            double shipSize = SpaceRocksLayout.ShipSize(sound.Bass);
            double shipAngle = _rockState.ShipAngle;
            var (x0, y0) = SpaceRocksLayout.ShipCorner(0, cx, cy, shipAngle, shipSize);
            var (x1, y1) = SpaceRocksLayout.ShipCorner(1, cx, cy, shipAngle, shipSize);
            var (x2, y2) = SpaceRocksLayout.ShipCorner(2, cx, cy, shipAngle, shipSize);
            ctx.BeginFigure(new Point(x0, y0), false, true);
            ctx.LineTo(new Point(x1, y1), true, true);
            ctx.LineTo(new Point(x2, y2), true, true);

            foreach (var shot in _rockState.Shots)
            {
                // Shots are stored as fractions of the element and drawn as small stroked circles
                // of radius 2.5, part of the same geometry as the rocks and ship.
                Circle(ctx, shot.X * w, shot.Y * h, 2.5, false);
            }
        }
        lines.Freeze();
        byte grey = (byte)Math.Round(SpaceRocksLayout.LineGrey(Light) * 255);
        // Every rock, the ship and the shots are drawn with one grey pen, 1.2 wide, with no halo
        // pass.
        dc.DrawGeometry(null, Stroke(Color.FromRgb(grey, grey, grey), 1.0, 1.2), lines);
        dc.Pop();
    }

    /// <summary>
    /// Advances the starfield once per draw, never with a negative step.
    /// </summary>
    private void StepStarfield(VisualSound sound, double dt)
    {
        if (Mode != VisualsMode.Starfield)
        {
            return;
        }
        // Unlike the other scenes, the starfield steps even when the step is zero. Max only guards
        // against a negative value.
        _starState.Step(Math.Max(0.0, dt), sound.Bass, sound.Loud);
    }

    /// <summary>
    /// Starfield: stars projected in perspective from the centre, drawn as one filled
    /// geometry of dots per band.
    /// </summary>
    private void DrawStarfield(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        // No bands, or an empty element, means nothing to project.
        if (n == 0 || w <= 0 || h <= 0)
        {
            return;
        }

        double cx = w / 2, cy = h / 2;
        double scaleFactor = StarfieldLayout.Scale(StarfieldLayout.Radius(w, h));
        double lean = StarfieldLayout.Lean(sound.Balance, w);
        // The star count is limited by the 360-slot scratch arrays as well as by the layout's
        // limit.
        int starCount = Math.Min(_starX.Length, StarfieldLayout.Limit(_starState.Count, 1));

        for (int s = 0; s < starCount; s++)
        {
            var star = _starState[s];
            var (x, y) = StarfieldLayout.Project(star, cx, cy, lean, scaleFactor);
            // Bands are wrapped into [0, n), so negative bands are valid too. For example, -3 with
            // n = 8 gives 5.
            int band = ((star.Band % n) + n) % n;
            _starBand[s] = band;
            if (!StarfieldLayout.OnScreen(x, y, w, h))
            {
                // An off-screen star is marked with a radius of -1, so the grouping loop below
                // passes over it. Its band is still recorded.
                _starRadius[s] = -1;
                continue;
            }
            _starX[s] = x;
            _starY[s] = y;
            _starRadius[s] = StarfieldLayout.DotRadius(star.Z, sound.Level(band));
        }

        // one geometry of full circles per band that has any star on screen
        for (int band = 0; band < n; band++)
        {
            StreamGeometry? g = null;
            StreamGeometryContext? ctx = null;
            for (int s = 0; s < starCount; s++)
            {
                if (_starBand[s] != band || _starRadius[s] <= 0)
                {
                    continue;
                }
                // Each band's geometry and context are created only when its first visible star is
                // found, and the context is closed explicitly before freezing.
                g ??= new StreamGeometry() { FillRule = FillRule.Nonzero };
                ctx ??= g.Open();
                Circle(ctx, _starX[s], _starY[s], _starRadius[s], true);
            }
            if (g is null || ctx is null)
            {
                continue;
            }
            ctx.Close();
            g.Freeze();
            var alpha = StarfieldLayout.Alpha(sound.Level(band));
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[band], FillHaloAlpha(alpha), FillHaloWidth), g);
            }
            dc.DrawGeometry(Solid(_colours[band], alpha), null, g);
        }
    }

    /// <summary>
    /// Julia: the attractor's dots built once per draw, each drawn as a small square
    /// together with its mirror through the centre, one filled geometry per band.
    /// </summary>
    private void DrawJulia(DrawingContext dc, VisualSound sound, double w, double h)
    {
        int n = _colours.Length;
        for (int i = 0; i < n; i++)
        {
            _juliaLevels[i] = sound.Level(i);
        }

        double t = _clock * (_reduce ? 0.3 : 1.0);
        double scale = JuliaLayout.Scale(JuliaLayout.Reach(w, h));
        // Build fills the reused dot list for this frame from the band levels, the detail, the
        // scale, the time, the mids and the bass. Dot positions are offsets from the centre.
        JuliaLayout.Build(_juliaDots, _juliaLevels, DetailForDrawing, scale, t, sound.Mids, sound.Bass);

        double centreX = w / 2, centreY = h / 2;
        for (int band = 0; band < n; band++)
        {
            var geo = new StreamGeometry();
            var any = false;
            using (var ctx = geo.Open())
            {
                foreach (var dot in _juliaDots)
                {
                    if (dot.Band != band)
                    {
                        continue;
                    }
                    any = true;
                    double hs = dot.Size / 2;
                    // the dot itself, then its mirror through the centre
                    for (int m = 0; m < 2; m++)
                    {
                        double x = m == 0 ? centreX + dot.X : centreX - dot.X;
                        double y = m == 0 ? centreY + dot.Y : centreY - dot.Y;
                        // Each copy is a closed, filled square of side dot.Size, centred on its
                        // point.
                        ctx.BeginFigure(new Point(x - hs, y - hs), true, true);
                        ctx.LineTo(new Point(x + hs, y - hs), true, false);
                        ctx.LineTo(new Point(x + hs, y + hs), true, false);
                        ctx.LineTo(new Point(x - hs, y + hs), true, false);
                    }
                }
            }

            // Bands with no dots are skipped without freezing or drawing.
            if (!any)
            {
                continue;
            }
            geo.FillRule = FillRule.Nonzero;
            geo.Freeze();
            var alpha = JuliaLayout.FillAlpha(_juliaLevels[band]);
            if (Halos)
            {
                dc.DrawGeometry(null, Stroke(_colours[band], FillHaloAlpha(alpha), FillHaloWidth), geo);
            }
            dc.DrawGeometry(Solid(_colours[band], alpha), null, geo);
        }
    }
}
