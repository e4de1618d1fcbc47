/*
 * Holds the pure geometry and policy that the visuals use, plus two small stateful pieces.
 * OceanScene keeps a fixed pool of foam particles and advances it once per Step, while
 * OceanLayout, PsychedelicLayout and RainbowLayout turn band levels, a clock and the window size
 * into positions, sizes and alphas. OceanLayout borrows PsychedelicLayout.DefaultDetail and
 * CircuitLayout.Hash. VisualControls clamps every setting and decides which controls each mode
 * uses. VisualPerformancePlanner is fed one Record call per frame and steps a VisualFramePlan down
 * or up, and VisualsSourceChoice converts an audio-source selection to and from its stored and
 * model strings.
 */
namespace PelleRix.Win.Core.Engine;

public sealed class OceanScene
{
    public const int Limit = 260;
    public const double RockyRate = 40;
    public int Count => _count;
    /// <summary>
    /// The span views the live part of the reused array, so it is only meaningful until the next
    /// Step rewrites or compacts it.
    /// </summary>
    public ReadOnlySpan<OceanFoam> Foam => new(_foam, 0, _count);
    /// <summary>
    /// Spawn rate in pieces per second, for example loud 0.5 gives 40 × 0.7 = 28.
    /// </summary>
    public static double Rate(double loud) => RockyRate * (0.2 + loud);

    private readonly OceanForestRandom _random;
    private int _count;
    private readonly OceanFoam[] _foam = new OceanFoam[Limit];
    public OceanScene(ulong seed = OceanForestRandom.EngineSeed)
    { _random = new OceanForestRandom(seed); }

    /// <summary>
    /// Spawns, moves, then culls in that order, so a piece born this step is also moved by dt and
    /// can expire at once if its life is shorter than dt.
    /// </summary>
    public void Step(double dt, IReadOnlyList<double> levels, double loud)
    {
        int count = levels.Count;
        double rate = Rate(loud);
        // The whole part of rate × dt is spawned outright and the fractional remainder becomes one
        // extra piece when a random draw falls below it. At 28 per second and dt of 1/60 that is
        // 0.467, so born starts at 0 and becomes 1 on a low enough draw.
        int born = (int)(rate * dt); if (_random.Next() < rate * dt - born) born += 1;
        for (int index = 0; index < born; index += 1)
        {
            // Births beyond the pool size are dropped for this step rather than replacing older
            // pieces.
            if (_count >= Limit) break;
            int band = _random.Int(count);
            double level = levels[band];
            double x = _random.Range(0.02, 0.98);
            // Starting height rises with the band index; band 2 of 5 starts at 0.5 + 0.45 × 2 / 4
            // = 0.725.
            double y = 0.5 + 0.45 * band / (count - 1);
            double sx = _random.Range(-0.05, 0.05);
            // Initial vertical speed is negative and grows with the band's level: at level 1 it is
            // −0.43, minus up to another 0.1.
            double sy = -(0.08 + 0.35 * level) - _random.Range(0, 0.1);
            double life = _random.Range(0.6, 1.4);
            _foam[_count++] = new OceanFoam { X = x, Y = y, Vx = sx, Vy = sy, Age = 0, Life = life, Band = band };
        }
        for (int index = 0; index < _count; index += 1)
        {
            ref OceanFoam piece = ref _foam[index];
            // Vy gains 0.5 per second, so the initial negative speed slows down and then reverses.
            piece.Vy += dt * 0.5; piece.X += piece.Vx * dt; piece.Y += piece.Vy * dt; piece.Age += dt;
        }
        // Compacts the survivors to the front of the array in their existing order, so the pool
        // never holds dead entries between steps.
        int kept = 0;
        for (int index = 0; index < _count; index += 1)
        {
            if (_foam[index].Age >= _foam[index].Life) continue;
            if (kept != index) _foam[kept] = _foam[index];
            kept += 1;
        }
        _count = kept;
    }
}

public static class OceanLayout
{
    public const double DefaultDetail = PsychedelicLayout.DefaultDetail;
    public const int SunBand = 4;
    public const int EdgeBand = 10;
    public const int RockCount = 7;

    /// <summary>
    /// Scales a full cost by quality, never returning less than 1 even at quality 0.
    /// </summary>
    public static int Budget(double full, double quality = 1)
        => Math.Max(1, (int)(full * quality));
    public static int Points(int bands, double quality = 1)
        => Math.Max(24, Math.Min(120, Budget(4000, quality) / bands));
    public static double Radius(double width, double height)
        => Math.Max(10, Math.Min(width, height) * 0.46);
    public static double SunX(double width) => width * 0.75;
    public static double SunY(double height) => height * 0.22;
    public static double SunRadius(double radius, double bass) => radius * (0.1 + 0.08 * bass);
    public static double WavePosition(double t, int band) => t * 2 + band * 0.05;

    public static (double x, double y) WavePoint(
        int band, int bands, int j, int points, double width, double height,
        double clock, double level, double waveSample)
    {
        // span runs from 0 for the first band to 1 for the last, and it drives every per-band
        // difference below.
        double span = (double)band / (bands - 1);
        // Band rows sit from 45% down to 95% of the height.
        double baseY = height * (0.45 + 0.5 * span);
        // Amplitude grows with both the band's row and its level. At span 1 and level 1 it is
        // 0.035 × 2 = 7% of the height.
        double amp = height * (0.005 + 0.03 * span) * (0.4 + 1.6 * level);
        // The first band carries 5 cycles across the width and the last carries 2.
        double swell = 2 + 3 * (1 - span);
        double drift = clock * (DefaultDetail + 1.2 * span);
        double t = (double)j / points;
        double x = width * t;
        // The band × 0.7 phase offset keeps neighbouring rows from cresting together.
        double carrier = Math.Sin(t * swell * 2 * Math.PI - drift + band * 0.7);
        double harmonic = 0.3 * Math.Sin(t * 17 + drift * 2.3 + band) * level;
        double wave = waveSample * level * 0.5;
        double y = baseY + amp * (carrier + harmonic + wave);
        return (x, y);
    }

    public static double WaveWidth(double detail, double level) => (1.4 + 1.2 * detail) * (0.7 + 0.9 * level);
    public static double WaveAlpha(double level) => 0.8 * (0.45 + 0.55 * level);
    /// <summary>
    /// Spray shrinks from 3.5 at birth to 1 at the end of life; age 0.5 of life 1 gives 2.25. The
    /// 0.1 floor on life keeps the division away from zero.
    /// </summary>
    public static double SprayRadius(double age, double life) => 1 + 2.5 * (1 - age / Math.Max(0.1, life));

    public static (double x, double y, double width, double height) Rock(int k, double width, double height)
    {
        // Size and x draw from separate hash inputs, 3k + 1 and 3k, so each rock's size and
        // position vary independently.
        double size = width * (0.03 + 0.05 * CircuitLayout.Hash(k * 3 + 1));
        return (width * (0.05 + 0.9 * CircuitLayout.Hash(k * 3)), height * 0.9, size, size * DefaultDetail);
    }
    public static double StoneGrey(bool light) => light ? 0.4 : 0.12;
    public static double EdgeAlpha(double highs) => 0.25 + 0.4 * highs;
}

/// <summary>Hypnotic rings, trailing waves, jets, and kaleidoscopically mirrored copies.</summary>
public static class PsychedelicLayout
{
    public const double DefaultDetail = 0.6;
    public const double DefaultSymmetry = 6;
    public const double HueTurnsPerSecond = 0.07;
    public const double TrailLag = 0.09;
    public const double TrailFade = 0.45;
    public const double RingWidth = 1.2;
    public const double RingAlphaShare = 0.4;
    public const double LineWidthBase = 1.6;
    public const int MaxCopies = 24;

    public static double Radius(double width, double height) => Math.Max(10, Math.Min(width, height) * 0.46);
    public static int Budget(double full, double quality = 1)
        => Math.Max(1, (int)(full * quality));

    /// <summary>
    /// Detail 0.6 gives 14 + 12 = 26 rings.
    /// </summary>
    public static int RingCount(double detail) => 14 + (int)(detail * 20);
    public static int RingBand(int k, int ringCount, int family, int bands)
        => (k * bands / ringCount + family * 5) % bands;
    public static double RingRadius(double radius, int k, int ringCount, double level)
        => radius * 1.25 * k / ringCount * (1 + 0.04 * level);
    public static (double x, double y) RingCentre(int family, double cx, double cy, double radius, double clock, double bass)
    {
        // The two families drift by the same offsets in opposite directions around the centre.
        double sign = family == 0 ? 1 : -1;
        return (
            cx + sign * (Math.Sin(clock * 0.7) * radius * 0.08 + bass * radius * 0.04),
            cy + sign * Math.Cos(clock * 0.53) * radius * 0.06);
    }
    public static double RingAlpha(double level) => RingAlphaShare * Alpha(level);

    public static int Symmetry(double symmetry)
        => Math.Max(2, Math.Min(12, (int)Math.Round(symmetry, MidpointRounding.AwayFromZero)));
    /// <summary>
    /// Each wedge is drawn twice, once as it stands and once mirrored, which matches the sign that
    /// Point takes from even and odd copies.
    /// </summary>
    public static int Copies(int symmetry) => symmetry * 2;
    public static double Wedge(int symmetry) => 2 * Math.PI / symmetry;
    public static int Trails(double detail, int copies, int bands, int placements = 1, double quality = 1)
    {
        int trails = 1 + (int)(detail * 2);
        while (trails > 0 && copies * bands * (trails + 1) * 6 * placements > Budget(20000, quality)) trails -= 1;
        return trails;
    }
    public static int Points(double detail, int copies, int bands, int trails, int placements = 1, double quality = 1)
        => Math.Max(5, Math.Min(10 + (int)(detail * 20), Budget(16000, quality) / Math.Max(1, bands * copies * placements * (trails + 1))));

    public static double TrailClock(double clock, int trail) => clock - trail * TrailLag;
    public static double TrailAlpha(int trail) => Math.Pow(TrailFade, trail);
    public static double WavePosition(double t, int band) => t + band * 0.05;

    /// <summary>A point on one band's wave in one mirrored copy; the renderer's mirroring
    /// and colour need angle and position, and nothing else, to place copies.</summary>
    public static (double x, double y, double angle) Point(
        double cx, double cy, double reach, int band, int bands, int copy, int symmetry,
        double clock, double t, double level, double waveSample)
    {
        double wedge = Wedge(symmetry);
        // Bands fan out across a single wedge; with symmetry 6 and 16 bands, band 0 sits at π/3 ×
        // 0.5 / 16 from the wedge's start.
        double span = wedge * (band + 0.5) / bands;
        double sign = copy % 2 == 0 ? 1 : -1;
        // Integer division pairs copies 0 and 1, 2 and 3, and so on, on the same rotation, and the
        // pair then differs only by sign, which gives the mirror.
        double rotation = wedge * (copy / 2) + clock * 0.25;
        // Points run from 6% to 98% of reach as t goes from 0 to 1.
        double radial = reach * (0.06 + 0.92 * t);
        double wobble = Math.Sin(t * 7 + clock * 2.2 + band * 0.3) * level * 0.8;
        double wave = waveSample * level * DefaultDetail;
        double angle = rotation + sign * (span + 0.5 * wedge * (wobble + wave));
        return (cx + Math.Cos(angle) * radial, cy + Math.Sin(angle) * radial, angle);
    }

    public static double MarkSize(double reach, double level) => reach * 0.01 * (1 + 3 * level);
    public static double LineWidth(double level) => LineWidthBase * (0.7 + 0.9 * level);
    /// <summary>
    /// Alpha runs from 0.45 at silence to 1.0 at level 1.
    /// </summary>
    public static double Alpha(double level) => TrailFade + 0.55 * level;

    /// <summary>Continuous rather than stepped: turning quarter-wedges would land a
    /// copy exactly on its neighbour's former position and flicker.</summary>
    public static double HueTurn(double clock) => clock * HueTurnsPerSecond;
}

/// <summary>Arcs of colour, each hue the full sweep of the spectrum in order.</summary>
public static class RainbowLayout
{
    public const double DefaultDetail = 0.6;
    public static int Segments(double detail) => 24 + (int)(detail * 40);
    public static double Outer(double width, double height) => Math.Min(width * 0.48, height * 0.88);
    public static double Inner(double outer) => outer * 0.35;
    public static double BaseY(double height) => height * 0.95;
    /// <summary>
    /// Counts one spare slot per three bands, using integer division, so the ribbons leave gaps; 12
    /// bands need 16 slots.
    /// </summary>
    public static double Slot(double outer, int bands) => (outer - Inner(outer)) / (bands + bands / 3);
    /// <summary>
    /// Reverses the order so the highest band is innermost, then adds a gap after every three. With
    /// 12 bands, band 11 gets position 0 and band 0 gets 11 + 3 = 14.
    /// </summary>
    public static int Position(int band, int bands) { int low = bands - 1 - band; return low + low / 3; }
    public static double Swell(double clock, int band, double slot, double level)
        => Math.Sin(clock * 1.5 + band * 0.4) * slot * 0.3 * level;
    public static double Radius(double inner, double slot, int position, double swell)
        => inner + slot * position + swell;
    public static double Width(double slot, double level) => slot * (0.55 + 0.9 * level);
    public static double Shimmer(double clock, int band, double highs)
        => Math.Clamp(0.7 + 0.3 * Math.Sin(clock * 3 + band * 0.7) * (0.3 + highs), 0, 1);
    /// <summary>
    /// Sweeps from π to 2π. With y pointing down, the sine is negative there, so the arc bows
    /// upward from the left end to the right end.
    /// </summary>
    public static double Angle(int step, int segments) => Math.PI * (1 + (double)step / Math.Max(1, segments));

    /// <summary>A y-down semicircle outline, one point per segment end, left to right;
    /// its width from <see cref="Width"/> is the ribbon's to add.</summary>
    public static List<(double x, double y)> Arc(double cx, double baseY, double radius, int segments)
    {
        // A zero or negative segment count still yields two points, and the radius is held at 1 or
        // more.
        int count = Math.Max(1, segments);
        double reach = Math.Max(1, radius);
        var points = new List<(double x, double y)>(count + 1);
        for (int step = 0; step <= count; step += 1)
        {
            double angle = Angle(step, count);
            points.Add((cx + Math.Cos(angle) * reach, baseY + Math.Sin(angle) * reach));
        }
        return points;
    }
}

/// <summary>Every knob's range and default, the per-mode control rules, and the music
/// glow's left turn: pure, so the most effective settings are actually saveable.</summary>
public static class VisualControls
{
    public const double CountMin = 1;
    public const double CountMax = 6;
    public const double DefaultCount = 1;
    public const double DetailMin = 0;
    public const double DetailMax = 1;
    public const double DefaultDetail = 0.6;
    public const double SymmetryMin = 2;
    public const double SymmetryMax = 12;
    public const double DefaultSymmetry = 6;
    public const double SpeedMin = 0;
    public const double SpeedMax = 3;
    public const double DefaultSpeed = 1;
    public const double SensitivityMin = 0.25;
    public const double SensitivityMax = 4;
    public const double DefaultSensitivity = 1;
    public const double GlowMin = 0;
    public const double GlowMax = 1;
    public const double DefaultGlow = 0.5;
    public const double EaseSeconds = 0.15;

    public static double Clamp(double value, double lo, double hi, double fallback)
        => double.IsFinite(value) ? Math.Min(hi, Math.Max(lo, value)) : fallback;
    public static double ClampCount(double v) => Clamp(v, CountMin, CountMax, DefaultCount);
    public static double ClampDetail(double v) => Clamp(v, DetailMin, DetailMax, DefaultDetail);
    public static double ClampSymmetry(double v) => Clamp(v, SymmetryMin, SymmetryMax, DefaultSymmetry);
    public static double ClampSpeed(double v) => Clamp(v, SpeedMin, SpeedMax, DefaultSpeed);
    public static double ClampSensitivity(double v) => Clamp(v, SensitivityMin, SensitivityMax, DefaultSensitivity);
    public static double ClampGlow(double v) => Clamp(v, GlowMin, GlowMax, DefaultGlow);

    private static readonly string[] None = [];
    private static readonly string[] RoundShapes = ["Circles", "Petals", "Triangles", "Stars"];
    private static readonly string[] LaserShapes = ["Fan", "Tunnel", "Grid Floor"];
    private static readonly string[] CircuitShapes = ["3D Fly-over", "Flat Board", "Hex Grid"];
    private static readonly string[] DiscoShapes = ["Classic", "Small Spots", "Big Beams"];
    private static readonly string[] RainbowShapes = ["Arcs", "Ribbons", "Spiral Rainbow"];

    public static readonly VisualPerformance[] Performances = [VisualPerformance.Auto, VisualPerformance.Best, VisualPerformance.LowPower];
    public static readonly VisualTheme[] Themes = [VisualTheme.Night, VisualTheme.Sky, VisualTheme.Black];

    /// <summary>An empty list rather than null means
    /// "this mode asks for nothing".</summary>
    public static IReadOnlyList<string> Shapes(string mode) => mode switch
    {
        "Mandala" or "Psychedelic" => RoundShapes,
        "Laser" => LaserShapes,
        "Circuit" => CircuitShapes,
        "Disco" => DiscoShapes,
        "Rainbow" => RainbowShapes,
        _ => None,
    };

    /// <summary>The remembered shape when this mode still has it, else the mode's first;
    /// empty only for modes that ask for none.</summary>
    public static string Shape(string mode, string? chosen)
    {
        var shapes = Shapes(mode);
        // The match is case-sensitive, so a differently cased remembered shape falls back to the
        // mode's first shape.
        return chosen is not null && shapes.Contains(chosen) ? chosen : (shapes.Count > 0 ? shapes[0] : "");
    }

    public static bool UsesCount(string mode) => mode is "Tree" or "Mandala" or "Spiral" or "Rings" or "Julia" or "Psychedelic";
    public static bool UsesSymmetry(string mode) => mode is "Mandala" or "Spiral" or "Psychedelic" or "Laser" or "Julia";
    /// <summary>
    /// Both return false for every mode, so count and shape are never offered even where UsesCount
    /// is true.
    /// </summary>
    public static bool ShowsCount(string mode) => false;
    public static bool ShowsShape(string mode) => false;
    public static bool ShowsSymmetry(string mode) => mode is "Mandala" or "Spiral" or "Psychedelic";
    public static bool ShowsDetail(string mode) => mode is "Mandala" or "Rainbow" or "Circuit" or "Spiral" or "Forest" or "Tree" or "Julia" or "Ocean" or "Psychedelic";
    public static bool ShowsGlow(string mode) => mode is "Scope" or "Rings" or "Laser" or "Disco" or "Julia" or "Ocean" or "Spiral" or "Forest" or "Tree" or "Lava" or "Maze" or "Rainbow" or "Circuit" or "Flowers" or "Psychedelic" or "Starfield";

    public static string PerformanceName(VisualPerformance p) => p switch { VisualPerformance.Best => "Best", VisualPerformance.LowPower => "Low power", _ => "Auto" };
    public static VisualPerformance ParsePerformance(string? text) => text switch { "Best" => VisualPerformance.Best, "Low power" => VisualPerformance.LowPower, _ => VisualPerformance.Auto };
    public static string ThemeName(VisualTheme t) => t switch { VisualTheme.Sky => "Sky", VisualTheme.Black => "Black", _ => "Night" };
    public static VisualTheme ParseTheme(string? text, bool consoleSky)
        => text switch { "Night" => VisualTheme.Night, "Sky" => VisualTheme.Sky, "Black" => VisualTheme.Black, _ => consoleSky ? VisualTheme.Sky : VisualTheme.Night };

    public static double SceneStep(double dt, double speed, bool freeze)
        => !freeze && double.IsFinite(dt) && dt > 0 ? dt * ClampSpeed(speed) : 0;

    public static double Ease(double current, double target, double dt)
    {
        if (!double.IsFinite(current)) return target;
        if (!double.IsFinite(dt) || dt <= 0) return current;
        // Exponential approach with a 0.15 s time constant. At dt 1/60 it covers 1 − e^(−0.111),
        // about 10.5% of the remaining gap per frame, whatever the frame rate.
        return current + (target - current) * (1 - Math.Exp(-dt / EaseSeconds));
    }

    /// <summary>Hue 85 (the accent's) at 0, a full left turn at 1; inactive forces 0.</summary>
    public static double GlowTurn(bool follow, MusicGlowState glow)
        => !follow || !glow.Active || !double.IsFinite(glow.Hue) ? 0 : (glow.Hue - MusicGlowState.GoldHue) / 360;
}

/// <summary>What the build spends per frame: shrinking a full-resolution target is the one
/// cut that is always visible, so it is last within a rung, and guarded against the screen's
/// own size: on a small window 0.75 may be no cut at all, and then a second becomes 0.5.</summary>
public readonly record struct VisualFramePlan(double Quality, bool Halos, double Scale, int FramesPerSecond)
{
    public static readonly VisualFramePlan Full = new(1, true, 1, 60);
    public static readonly VisualFramePlan LowPower = new(0.6, false, 0.5, 30);
}

public sealed class VisualPerformancePlanner
{
    public const double LateInterval = 0.021;
    public const double QuickInterval = 0.0175;
    public const double CostBudget = 0.01;
    public const double MinimumQuality = 0.35;

    /// <summary>
    /// Smooths timings, applies the mode's fixed rules, then at most every 0.5 s moves the plan one
    /// step down or up.
    /// </summary>
    public void Record(
        double frameInterval, double buildCost, double now,
        VisualPerformance mode, double pixels, bool lowPower)
    {
        // Intervals of 0.25 s or more are skipped, so a stall does not drag the average. Each
        // sample moves the average 10% of the way.
        if (double.IsFinite(frameInterval) && frameInterval > 0 && frameInterval < 0.25)
            Interval = Interval + (frameInterval - Interval) * 0.1;
        if (double.IsFinite(buildCost) && buildCost >= 0)
            Cost = Cost + (buildCost - Cost) * 0.1;
        if (mode == VisualPerformance.LowPower || lowPower)
        {
            Plan = VisualFramePlan.LowPower;
            _quickSince = -1;
            return;
        }
        // Leaving low power restores 60 fps at once, and quality, halos and scale then climb back
        // through the normal rule.
        var current = Plan with { FramesPerSecond = 60 };
        if (mode == VisualPerformance.Best)
            current = current with { Scale = 1, Halos = true };
        Plan = current;
        if (now - _lastDecision < 0.5) return;
        _lastDecision = now;
        // Slow means an average interval over 21 ms or a build over 10 ms. Quick needs both under
        // 17.5 ms and 5 ms, and the gap between the two keeps the plan from oscillating.
        bool slow = Interval > LateInterval || Cost > CostBudget;
        bool quick = Interval < QuickInterval && Cost < 0.005;
        if (slow)
        {
            _quickSince = -1;
            int index = Array.IndexOf(Scales, current.Scale);
            // Each step is a real cut all of its own; Halos is cheaper than any
            // resolution drop, so it goes second, not last.
            if (current.Quality > MinimumQuality + 0.001)
            {
                // Quality falls by 0.15 per decision down to 0.35, so from 1 it takes five
                // decisions: 0.85, 0.7, 0.55, 0.4, 0.35.
                Plan = current with { Quality = Math.Max(MinimumQuality, current.Quality - 0.15) };
            }
            else if (current.Halos && mode == VisualPerformance.Auto)
            {
                Plan = current with { Halos = false };
            }
            else if (mode == VisualPerformance.Auto && index >= 0 && index + 1 < Scales.Length)
            {
                // The rung is found by exact match in Scales, so a scale outside that list is
                // never lowered.
                Plan = current with { Scale = Scales[index + 1] };
            }
            return;
        }
        if (!quick)
        {
            _quickSince = -1;
            return;
        }
        // Quick decisions must continue unbroken for 2 s before one step up, and the clock then
        // restarts for the next step.
        if (_quickSince < 0) _quickSince = now;
        if (now - _quickSince < 2) return;
        _quickSince = now;
        // Climbing runs in the reverse order of the cuts: quality first, then halos, then scale.
        if (current.Quality < 1)
        {
            Plan = current with { Quality = Math.Min(1, current.Quality + 0.15) };
        }
        else if (!current.Halos)
        {
            Plan = current with { Halos = true };
        }
        else
        {
            int index = Array.IndexOf(Scales, current.Scale);
            if (index > 0)
            {
                // 0.75 has already decided to be no cut on a window this small,
                // so it must not be what the climb raises it back toward.
                double floor = mode == VisualPerformance.Auto && pixels > 4_000_000 ? 0.75 : 1.0;
                double next = Scales[index - 1];
                if (next <= floor) Plan = current with { Scale = next };
            }
        }
    }

    public static VisualFramePlan InitialPlan(VisualPerformance mode, double pixels, bool lowPower)
    {
        // Large screens in Auto start at 0.75 scale rather than climbing down to it.
        if (mode == VisualPerformance.LowPower || lowPower) return VisualFramePlan.LowPower;
        return mode == VisualPerformance.Auto && pixels > 4_000_000
            ? new VisualFramePlan(1, true, 0.75, 60)
            : VisualFramePlan.Full;
    }

    public void Reset(VisualFramePlan plan)
    {
        // Returns the averages to a 60 fps, 4 ms baseline. Clearing _lastDecision to −1 lets the
        // next Record decide immediately.
        Plan = plan; Interval = 1.0 / 60; Cost = 0.004;
        _quickSince = -1; _lastDecision = -1;
    }

    public VisualFramePlan Plan { get; private set; } = VisualFramePlan.Full;
    public double Interval { get; private set; } = 1.0 / 60;
    public double Cost { get; private set; } = 0.004;
    private double _lastDecision = -1;
    private double _quickSince = -1;

    /// <summary>
    /// Ordered from full resolution down, so a higher index is a deeper cut.
    /// </summary>
    public static readonly double[] Scales = [1, 0.75, 0.5];
}

public readonly record struct VisualsSourceChoice(VisualsSourceKind Kind, string Id)
{
    public static readonly VisualsSourceChoice WholeMix = new(VisualsSourceKind.WholeMix, "");
    public const string AppPrefix = "app:";
    public const string OutputPrefix = "out:";

    public static VisualsSourceChoice App(string key)
        => string.IsNullOrEmpty(key) ? WholeMix : new(VisualsSourceKind.App, key.ToLowerInvariant());
    public static VisualsSourceChoice Output(string deviceId)
        => string.IsNullOrEmpty(deviceId) ? WholeMix : new(VisualsSourceKind.Output, deviceId);

    /// <summary>
    /// Null, an empty string or an unknown prefix all mean the whole mix. The text after a prefix
    /// goes through App or Output, so an empty remainder falls back too.
    /// </summary>
    public static VisualsSourceChoice Parse(string? stored)
    {
        if (stored is null) return WholeMix;
        if (stored.StartsWith(AppPrefix, StringComparison.Ordinal))
            return App(stored[AppPrefix.Length..]);
        if (stored.StartsWith(OutputPrefix, StringComparison.Ordinal))
            return Output(stored[OutputPrefix.Length..]);
        return WholeMix;
    }

    /// <summary>
    /// Round-trips with Parse; the whole mix is stored as the empty string.
    /// </summary>
    public string Stored => Kind switch
    {
        VisualsSourceKind.App => AppPrefix + Id,
        VisualsSourceKind.Output => OutputPrefix + Id,
        _ => "",
    };

    /// <summary>
    /// Unlike Stored, an app appears as its bare key, an output keeps its prefix, and the whole mix
    /// is null.
    /// </summary>
    public string? ModelText => Kind switch
    {
        VisualsSourceKind.App => Id,
        VisualsSourceKind.Output => OutputPrefix + Id,
        _ => null,
    };

    /// <summary>
    /// Accepts either form: prefixed text is parsed, and bare text is taken as an app key.
    /// </summary>
    public static VisualsSourceChoice FromModelText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return WholeMix;
        if (text.StartsWith(OutputPrefix, StringComparison.Ordinal)
            || text.StartsWith(AppPrefix, StringComparison.Ordinal))
            return Parse(text);
        return App(text);
    }

    public VisualsSourceChoice Resolved(IEnumerable<string> liveOutputIds) => Kind switch
    {
        VisualsSourceKind.Output when !liveOutputIds.Contains(Id, StringComparer.OrdinalIgnoreCase) => WholeMix,
        _ => this,
    };

    public bool Includes(string? appKey, string? deviceId) => Kind switch
    {
        VisualsSourceKind.App => string.Equals(appKey, Id, StringComparison.OrdinalIgnoreCase),
        VisualsSourceKind.Output => string.Equals(deviceId, Id, StringComparison.OrdinalIgnoreCase),
        _ => true,
    };
}
