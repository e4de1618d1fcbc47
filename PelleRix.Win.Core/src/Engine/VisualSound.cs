namespace PelleRix.Win.Core.Engine;

/// <summary>
/// What a visual does with the music, written once so the five do not each
/// invent their own gain, peak and smoothing.
/// </summary>
public sealed class VisualSound
{
    public const int BandCount = 33;
    public const int WaveLength = 128;

    /// <summary>
    /// The arrays are sized here, before the native reset, and Update checks every input against
    /// the same sizes.
    /// </summary>
    private NativeMethods.VisualSoundState _state = new()
    {
        levels = new double[BandCount],
        shown = new double[BandCount],
        wave = new double[WaveLength],
    };

    public VisualSound() => NativeMethods.alloy_engine_visual_sound_reset(ref _state);

    /// <summary>Thirty-three bands, smoothed as the music is heard.</summary>
    public IReadOnlyList<double> Shown => _state.shown;

    /// <summary>The waveform, read by the squiggles and the trace.</summary>
    public IReadOnlyList<double> Wave => _state.wave;

    public double Idle => _state.idle;
    public double Bass => _state.bass;
    public double Mids => _state.mids;
    public double Highs => _state.highs;
    public double Loud => _state.loud;
    public double Balance => _state.balance;
    public double Beat => _state.beat;
    public double BeatStrength => _state.beatStrength;
    public bool BeatFired => _state.beatFired != 0;
    public double Flash => _state.flash;
    /// <summary>
    /// Any index wraps, negatives too: with 33 bands, Level(-1) reads band 32 and Level(33) reads
    /// band 0.
    /// </summary>
    public double Level(int band) => _state.shown[((band % BandCount) + BandCount) % BandCount];

    public void Update(double dt, float[] bands, float[] sides, float[] wave,
        double sensitivity, double clock, double realTime, bool reduceMotion)
    {
        // Wrong lengths throw before the native call, so the state is left as it was.
        if (bands.Length != BandCount || sides.Length != 2 || wave.Length != WaveLength)
        {
            throw new ArgumentException($"{BandCount} bands, 2 sides, {WaveLength} samples");
        }
        NativeMethods.alloy_engine_visual_sound_update(ref _state, dt, bands, sides, wave,
            sensitivity, clock, realTime, reduceMotion ? 1 : 0);
    }
}
