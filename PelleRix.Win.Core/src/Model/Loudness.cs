// Loudness normalisation for a route. Measurement follows ITU-R BS.1770-4 over
// the stereo pair: K-weighting (high shelf then high-pass), 100 ms blocks, an
// absolute gate at -70 LUFS and a relative gate 10 LU below the mean of the
// blocks that pass it, taken over a sliding window of the last 30 blocks.
//
// The gain moves towards the target by at most 1 dB down or 0.2 dB up per
// measured block and is returned as a linear factor for the caller to apply.
// All running state lives in the kernel's State array.

using System.Text.Json.Nodes;

namespace PelleRix.Win.Core.Model;

public static class Loudness
{
    public const double BlockSeconds  = 0.100;
    public const int    WindowBlocks  = 30;
    public const int    MinBlocks     = 5;
    /// <summary>
    /// Added to 10log10 of the mean block energy to give LUFS.
    /// </summary>
    public const double Offset        = -0.691;
    public const double AbsoluteGate  = -70.0;
    public const double RelativeGate  = -10.0;
    /// <summary>
    /// Gain never goes below -24 dB or above +12 dB. For target -30 and loudness 0, the wanted gain
    /// is clamped to -24.
    /// </summary>
    public const double MinGainDB     = -24.0;
    public const double MaxGainDB     =  12.0;
    /// <summary>
    /// Cuts are five times faster than boosts. A 10 dB cut takes 10 blocks (1 s), while a 10 dB
    /// boost takes 50 blocks (5 s).
    /// </summary>
    public const double DownStepDB    =  1.0;
    public const double UpStepDB      =  0.2;
    public const float  MinTarget     = -30f;
    public const float  MaxTarget     = -6f;
    // Used when a target is not a finite number.
    public const float  DefaultTarget = -14f;
    // The reading held before the first gated measurement.
    public const double NoLoudness   = -200.0;

    /// <summary>
    /// NaN or infinity gives -14. A finite value is clamped, so -40 gives -30 and 0 gives -6.
    /// </summary>
    public static float ClampTarget(float t)
        => float.IsFinite(t) ? Math.Max(MinTarget, Math.Min(t, MaxTarget)) : DefaultTarget;

    /// <summary>
    /// A double that overflows float, such as 1e39, is rejected like a non-number. It yields null,
    /// not the default.
    /// </summary>
    public static float? DecodeTarget(JsonNode? node)
        => node is JsonValue v && v.TryGetValue(out double d) && float.IsFinite((float)d)
            ? ClampTarget((float)d)
            : (float?)null;

    /// <summary>
    /// High-shelf biquad coefficients of the BS.1770 K-weighting. Returns
    /// {b0,b1,b2,a1,a2}, a0 normalised to 1, for direct form II transposed.
    /// </summary>
    public static double[] ShelfCoefficients(double sampleRate)
    {
        // Coefficients are stored in State[16..20] for the shelf and State[21..25] for the
        // high-pass; the reset in Process leaves those slots untouched.
        double K = Math.Tan(5284.078578647628 / sampleRate), V = Math.Pow(10, 0.19999219269866736);
        double VrootK = Math.Pow(V, 0.4996667741545416) * K, KK = K * K, a0 = 1 + K / 0.7071752369554196 + KK;
        return
        [
            (V + VrootK / 0.7071752369554196 + KK) / a0,
            2 * (KK - V) / a0,
            (V - VrootK / 0.7071752369554196 + KK) / a0,
            2 * (KK - 1) / a0,
            (1 - K / 0.7071752369554196 + KK) / a0
        ];
    }

    /// <summary>
    /// Second-order high-pass of the BS.1770 K-weighting. Returns
    /// {b0,b1,b2,a1,a2}, a0 normalised to 1, for direct form II transposed.
    /// </summary>
    public static double[] HighPassCoefficients(double sampleRate)
    {
        double fb = Math.Tan(119.8061151453059 / sampleRate), a0 = 1 + fb / 0.5003270373238773 + fb * fb;
        return
        [
            1, -2, 1,
            2 * (fb * fb - 1) / a0,
            (1 - fb / 0.5003270373238773 + fb * fb) / a0
        ];
    }

    /// <summary>
    /// 10^((-70+0.691)/10), about 1.17e-7 mean-square energy.
    /// </summary>
    private static double AbsoluteGateEnergy => Math.Pow(10, (AbsoluteGate - Offset) / 10);

    /// <summary>
    /// Gated loudness of a block-energy series, LUFS.
    ///
    /// Blocks at or below the absolute gate are dropped; the relative gate is
    /// set 10 LU below the mean of what is left, and the result is
    /// -0.691+10log10 of the mean of the blocks above it. Returns null when
    /// nothing survives, which is also what pure silence gives.
    /// </summary>
    public static double? GatedLoudness(double[] energies, int count)
        => GatedLoudness(energies, 0, count);

    internal static double? GatedLoudness(double[] energies, int start, int count)
    {
        // The count is clamped to what remains after start, so an oversized count reads no further
        // than the array.
        count = Math.Max(0, Math.Min(count, energies.Length - start));
        double g = AbsoluteGateEnergy, absSum = 0; int absN = 0;
        for (int i = start; i < start + count; i++) if (energies[i] > g) { absSum += energies[i]; absN++; }
        if (absN == 0) return null;
        // The relative gate is 0.1 times the mean of the blocks that passed, and never lower than
        // the absolute gate. A mean of 1e-2 (-20.691 LUFS) puts the gate at 1e-3 (-30.691 LUFS).
        double rel = Math.Max(g, absSum / absN * Math.Pow(10, RelativeGate / 10)), relSum = 0; int relN = 0;
        for (int i = start; i < start + count; i++) if (energies[i] > rel) { relSum += energies[i]; relN++; }
        return relN == 0 ? null : Offset + 10 * Math.Log10(relSum / relN);
    }

    /// <summary>
    /// The gain actually reached for one measurement, already rate-limited, in
    /// dB: at most DownStepDB down and UpStepDB up per measurement, within
    /// MinGainDB..MaxGainDB.
    /// </summary>
    public static double NextGainDB(double current, double loudness, double target)
    {
        // Example: target -14, loudness -20, current 0 gives wanted +6, but the result is +0.2.
        // Loudness -8 gives wanted -6, reached as -1.
        double wanted = Math.Max(MinGainDB, Math.Min(MaxGainDB, target - loudness));
        return wanted < current ? Math.Max(wanted, current - DownStepDB) : Math.Min(wanted, current + UpStepDB);
    }

    // Interleaved and split channels go through the same loop; the biquad
    // state is kept in the kernel across calls.

    public static float ProcessInterleaved(
        LoudnessKernel k, LoudnessCell cell, float[] data, int channels)
        => Process(k, cell, data, Math.Max(channels, 1), null, 1, channels > 1 ? 1 : 0);

    public static float ProcessSplit(LoudnessKernel k, LoudnessCell cell, float[] left, float[] right)
        => Process(k, cell, left, 1, right, 1, 0);

    /// <summary>
    /// One pass over a buffer. In stereo the K-weighting is stateful and channel
    /// specific, left then right within every frame; the block energy is the
    /// sum of the two channels' mean squares. Returns the linear gain to apply.
    /// </summary>
    public static float Process(
        LoudnessKernel k, LoudnessCell cell,
        float[] left, int lStride, float[]? right, int rStride, int rOffset)
    {
        // State layout: 0-7 filter delays, 8-9 partial-block sum and frame count, 10 ring slot, 11
        // filled blocks, 12 gain dB, 13 last loudness, 14 started flag, 16-25 coefficients, 32-61
        // block energies.
        double[] s = k.State;

        if (!cell.Enabled)
        {
            // Clearing the flag and the gain makes the next enabled call start from 0 dB with
            // fresh filters and an empty window.
            if (s[14] != 0) { s[14] = 0; s[12] = 0; }
            return 1f;
        }

        if (s[14] == 0)
        {
            // Slots 16-31 are skipped so the coefficients survive.
            for (int i = 0; i < LoudnessKernel.Header + WindowBlocks; i++)
                if (i < 16 || i >= LoudnessKernel.Header) s[i] = 0;
            s[13] = NoLoudness;
            s[14] = 1;
        }

        double target = ClampTarget(cell.Target);
        lStride = Math.Max(lStride, 1); rStride = Math.Max(rStride, 1);
        // A trailing partial frame is ignored.
        int frames = left.Length / lStride;
        float[]? rBuf = null;
        int rPos = 0;
        if (lStride > 1 && rOffset > 0) // interleaved channel pair
        {
            // The offset is clamped inside the frame so the right-channel index never passes the
            // frame's end.
            rBuf = left; rPos = Math.Min(rOffset, lStride - 1); rStride = lStride;
        }
        else if (right is not null)
        {
            // A shorter right buffer limits both channels to the frames they share.
            rBuf = right; frames = Math.Min(frames, right.Length / rStride);
        }

        double f0 = s[16], f1 = s[17], f2 = s[18], f3 = s[19], f4 = s[20];
        double g0 = s[21], g1 = s[22], g2 = s[23], g3 = s[24], g4 = s[25];
        double l0 = s[0], l1 = s[1], r0 = s[2], r1 = s[3];
        double q0 = s[4], q1 = s[5], p0 = s[6], p1 = s[7];
        // The partial block carries across calls, so block boundaries need not align with buffer
        // boundaries.
        double acc = s[8]; int accN = (int)s[9];

        for (int i = 0; i < frames; i++)
        {
            // Non-finite input becomes 0. Otherwise one NaN would stay in the filter delays for
            // every later sample.
            double x = left[i * lStride]; if (!double.IsFinite(x)) x = 0;
            // Direct form II transposed: shelf output v feeds the high-pass, whose output y is
            // squared.
            double v = f0 * x + l0; l0 = f1 * x - f3 * v + l1; l1 = f2 * x - f4 * v;
            double y = g0 * v + q0; q0 = g1 * v - g3 * y + q1; q1 = g2 * v - g4 * y;
            acc += y * y;
            if (rBuf is not null)
            {
                double xr = rBuf[i * rStride + rPos]; if (!double.IsFinite(xr)) xr = 0;
                v = f0 * xr + r0; r0 = f1 * xr - f3 * v + r1; r1 = f2 * xr - f4 * v;
                y = g0 * v + p0; p0 = g1 * v - g3 * y + p1; p1 = g2 * v - g4 * y;
                acc += y * y;
            }
            if (++accN >= k.BlockFrames)
            {
                // The sum over frames of both channels' squares, divided by frames, gives the left
                // plus right mean square.
                BlockDone(s, acc / accN, target);
                acc = 0; accN = 0;
            }
        }

        // Anything the recursion can leave denormal is zero to double precision
        // and stops the per-frame multiplies drifting onto the slow path during
        // the tail of a note.
        s[0] = Flush(l0); s[1] = Flush(l1); s[2] = Flush(r0); s[3] = Flush(r1);
        s[4] = Flush(q0); s[5] = Flush(q1); s[6] = Flush(p0); s[7] = Flush(p1);
        s[8] = acc; s[9] = accN;
        // With no new block completed, the previous gain is returned unchanged.
        return DbToLinear(s[12]);
    }

    private static double Flush(double v) => Math.Abs(v) < 1e-30 ? 0 : v;

    private static void BlockDone(double[] s, double energy, double target)
    {
        // An out-of-range slot falls back to 0, so a bad index is never written.
        int slot = s[10] is >= 0 and < WindowBlocks ? (int)s[10] : 0;
        s[LoudnessKernel.Header + slot] = double.IsFinite(energy) ? energy : 0;
        if (++slot >= WindowBlocks) slot = 0;
        s[10] = slot;
        // The filled count saturates at 30. Once saturated the ring is full, and the mean does not
        // depend on slot order.
        int n = Math.Min((int)s[11] + 1, WindowBlocks);
        s[11] = n;
        // Until 5 blocks (0.5 s) exist, the gain stays at its reset value of 0 dB.
        if (n < MinBlocks) return;
        // A block at or below the absolute gate leaves the reading and the gain
        // where they were.
        if (energy <= AbsoluteGateEnergy) return;
        // Before the ring fills, slots 32..32+n-1 are exactly the written ones, because the slot
        // restarts at 0 on reset.
        var loudness = GatedLoudness(s, LoudnessKernel.Header, n);
        if (loudness is null) return;
        s[13] = loudness.Value;
        s[12] = NextGainDB(s[12], loudness.Value, target);
    }

    private static float DbToLinear(double dB)
        => dB == 0 ? 1f : (float)Math.Pow(10, dB / 20);
}
