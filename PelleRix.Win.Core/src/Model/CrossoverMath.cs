using System.Numerics;

namespace PelleRix.Win.Core.Model;

/// <summary>The RBJ 12 dB/oct coefficients of one band-filter section.</summary>
public static class CrossoverMath {
    /// <summary>
    /// One section's coefficients, in the order
    /// <c>[0,1,2,3,4] = [b0,b1,b2,a1,a2]</c> with the leading 1 of the
    /// denominator omitted.
    /// </summary>
    public static double[] SectionCoefficients(CrossoverRole role, double hz, double sampleRate) {
        // Angular frequency in radians per sample. For 80 Hz at 48 kHz, w ≈ 0.01047.
        double w = (2 * Math.PI * hz) / sampleRate, cosw = Math.Cos(w);
        // Dividing by √2 is sin(w) / (2Q) with Q = 1/√2, a Butterworth section.
        double q = Math.Sin(w) / 1.4142135623730951;
        // Every coefficient is divided by this, the leading denominator term, so that term becomes
        // 1.
        double cos1 = 1 + q;
        double A0, A1;
        if (role == CrossoverRole.Low) { A0 = (1 - cosw) / 2 / cos1; A1 = (1 - cosw) / cos1; }
        else { A0 = (1 + cosw) / 2 / cos1; A1 = -(1 + cosw) / cos1; }

        // a1 and a2 keep their denominator sign. Process subtracts them.
        return [A0, A1, A0, -2 * cosw / cos1, (1 - q) / cos1];
    }

    /// <summary>
    /// The rate the filter is built at: the given one, 48 kHz for any
    /// unset one.
    /// </summary>
    public static double EffectiveRate(double sampleRate) => sampleRate > 0 ? sampleRate : 48000.0;

    /// <summary>
    /// The built corner: the configured one, at most a quarter of the rate.
    /// </summary>
    public static double EffectiveCorner(float hz, double sampleRate) =>
        Math.Min(hz, EffectiveRate(sampleRate) * 0.25);

    /// <summary>
    /// A band's complex response at a frequency: a band is two identical
    /// sections, so it is one section's response squared.
    /// </summary>
    public static Complex Response(CrossoverRole role, double hz, double frequency, double sampleRate) {
        // The corner is used as given here, without the quarter-rate cap the filter applies.
        double[] c = SectionCoefficients(role, hz, sampleRate);
        double w = (2 * Math.PI * frequency) / sampleRate;
        // z is e^(-jw), the one-sample delay at this frequency.
        Complex z = Complex.FromPolarCoordinates(1, -w), z2 = z * z;
        var h = (c[0] + (c[1] * z) + (c[2] * z2)) / (1 + (c[3] * z) + (c[4] * z2));

        // Squaring a Butterworth section gives -3 dB twice, so the band is -6 dB at the corner.
        return h * h;
    }
}

/// <summary>
/// One band's two cascaded filter sections, as a processor for
/// interleaved samples.
/// </summary>
public sealed class CrossoverFilter {
    private readonly double[] _coefficients;
    /// <summary>
    /// Eight slots: two per section, two sections per ear, two ears.
    /// </summary>
    private readonly double[] _state = new double[8];

    /// <summary>Builds the filter at the effective rate and corner.</summary>
    public CrossoverFilter(Crossover crossover, double sampleRate) {
        Role = crossover.Role;
        // A rate of zero or less builds at 48 kHz, and the corner is capped at a quarter of the
        // rate. A 200 Hz corner at 600 Hz is built at 150 Hz.
        double rate = CrossoverMath.EffectiveRate(sampleRate), corner = CrossoverMath.EffectiveCorner(crossover.Hz, sampleRate);
        _coefficients = CrossoverMath.SectionCoefficients(crossover.Role, corner, rate);
    }

    /// <summary>The band.</summary>
    public CrossoverRole Role { get; }

    /// <summary>One block of interleaved samples; a mono buffer is one ear.</summary>
    public void Process(float[] data, int channels) {
        if (channels <= 0) return;
        // A trailing partial frame is left unfiltered.
        int frames = data.Length / channels;
        if (frames <= 0) return;
        // Only the first two channels are filtered; any further channels pass unchanged. A mono
        // buffer uses only the left-ear state.
        bool stereo = channels >= 2;
        double c0 = _coefficients[0], c1 = _coefficients[1], c2 = _coefficients[2];
        double c3 = _coefficients[3], c4 = _coefficients[4];
        double[] state = _state;

        for (int f = 0; f < frames; f++) {
            int b = f * channels;

            // Left ear: two sections in series.
            double x0 = data[b];
            // A non-finite input is fed as silence, so it cannot stay in the state and spoil every
            // later sample.
            if (!double.IsFinite(x0)) x0 = 0;
            // Transposed direct form II: each section keeps two state values and reads them before
            // overwriting them.
            double mid = c0 * x0 + state[0];
            state[0] = c1 * x0 - (c3 * mid) + state[1];
            state[1] = c2 * x0 - (c4 * mid);
            x0 = mid;
            mid = c0 * x0 + state[2];
            state[2] = c1 * x0 - (c3 * mid) + state[3];
            state[3] = c2 * x0 - (c4 * mid);
            data[b] = (float)mid;

            if (!stereo) continue;
            double x1 = data[b + 1];
            if (!double.IsFinite(x1)) x1 = 0;
            double mid1 = c0 * x1 + state[4];
            state[4] = c1 * x1 - (c3 * mid1) + state[5];
            state[5] = c2 * x1 - (c4 * mid1);
            x1 = mid1;
            mid1 = c0 * x1 + state[6];
            state[6] = c1 * x1 - (c3 * mid1) + state[7];
            state[7] = c2 * x1 - (c4 * mid1);
            data[b + 1] = (float)mid1;
        }

        // Flush state too small to matter to zero, so no denormals linger.
        for (int i = 0; i < state.Length; i++)
            if (Math.Abs(state[i]) < 1e-30) state[i] = 0;
    }

    /// <summary>Clears the filter state.</summary>
    public void Reset() => Array.Clear(_state);
}
