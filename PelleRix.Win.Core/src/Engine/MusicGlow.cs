namespace PelleRix.Win.Core.Engine;

/// <summary>
/// The glow behind the monitor, cast by the music — Scope's
/// <c>VisualSoundLightingSimulator</c>. Its envelopes are not written here.
/// </summary>
public readonly record struct MusicGlowState(float Left, float Right, float Beat, double Hue, bool Active)
{
    public const double GoldHue = 85;

    public static readonly MusicGlowState Rest = new(0, 0, 0, GoldHue, false);
}

public sealed class MusicGlow
{
    public bool FollowsMusic { get; set; } = true;
    public bool RandomColours { get; set; } = true;
    public MusicGlowState State { get; private set; } = MusicGlowState.Rest;

    private NativeMethods.GlowEnvelopeState _envelope;
    private NativeMethods.GlowPaletteState _palette;
    private readonly Func<double> _random;
    private float _beatPulse;
    private double? _lastTime;

    public MusicGlow(Func<double>? random = null)
    {
        _random = random ?? Random.Shared.NextDouble;
        NativeMethods.alloy_engine_glow_envelope_reset(ref _envelope);
        NativeMethods.alloy_engine_glow_palette_reset(ref _palette);
    }

    // Lightness 0.80 without the sky, 0.62 with it. Chroma holds.
    public const double NightLightness = 0.80;
    public const double SkyLightness = 0.62;
    public const double Chroma = 0.16;

    // Report whether anything publishing changed.
    public bool Update(float left, float right, double seconds, bool reduceMotion)
    {
        if (!FollowsMusic || reduceMotion) return Rest();
        // The first update after construction or Rest has no earlier time, so it assumes a 0.05
        // second step.
        var dt = _lastTime is { } last ? seconds - last : 0.05;
        _lastTime = seconds;
        NativeMethods.alloy_engine_glow_envelope_update(ref _envelope, left, right, seconds, dt);
        // The light goes out once both halves have quieted.
        if (left == 0 && right == 0 && Math.Max(_envelope.left, _envelope.right) < 0.01f) return Rest();
        // The pulse jumps to 1 on a beat and shrinks by 0.6 per call, not per second: 1, 0.6,
        // 0.36.
        _beatPulse = _envelope.beat != 0 ? 1 : _beatPulse * 0.6f;
        if (RandomColours) NativeMethods.alloy_engine_glow_palette_advance(
            ref _palette, _envelope.beat, seconds, _random(), _random(), _random());
        else if (_palette.hue != MusicGlowState.GoldHue) NativeMethods.alloy_engine_glow_palette_reset(ref _palette);
        return Set(new MusicGlowState(_envelope.left, _envelope.right, _beatPulse, _palette.hue, true));
    }

    public bool Rest()
    {
        NativeMethods.alloy_engine_glow_envelope_reset(ref _envelope);
        NativeMethods.alloy_engine_glow_palette_reset(ref _palette);
        _beatPulse = 0;
        // Clearing the time makes the next Update use the default step instead of the gap since
        // the last active frame.
        _lastTime = null;
        return Set(MusicGlowState.Rest);
    }

    private bool Set(MusicGlowState next)
    {
        // Value equality over all five fields, so Update and Rest report false when nothing
        // visible moved.
        if (next == State) return false;
        State = next;
        return true;
    }

    /// <summary>
    /// A hue of the glow as red, green and blue.
    /// <c>sky</c> lowers the lightness.
    /// </summary>
    public static (double R, double G, double B) Colour(double hue, bool sky)
    {
        var rgb = new double[3];
        NativeMethods.alloy_engine_oklch_to_srgb(sky ? SkyLightness : NightLightness, Chroma, hue, rgb);
        return (rgb[0], rgb[1], rgb[2]);
    }
}
