/*
 * Builds the wizard's test sounds as sample arrays and packs them into 16-bit stereo PCM WAV
 * bytes. ProbeSamples gives a faint 1 kHz sine, ChimeSamples lays that sine under two decaying
 * notes, and Wav quantizes the samples behind a WavHeader sized from their count. All frame counts
 * go through RoundFrames, so lengths come out the same on every path.
 */
namespace PelleRix.Win.Core.Model;

/// <summary>The wizard's tone check — waveforms built at run time, never a bundled audio asset.
/// Pure — byte-level tested.</summary>
public static class TestTone
{
    public const int SampleRate = 44_100;
    /// <summary>Seconds per probe blip; its level is about -66 dBFS.</summary>
    public const double ProbeSeconds = 1.2;
    public const double ProbeAmplitude = 0.0005;
    /// <summary>The chimes: 880 Hz then 1318.5 Hz ≈ 3/2, exponentially decayed, click-free.</summary>
    public static readonly double[] ChimeNotes = { 880.0, 1318.51 };
    public const double ChimeLeadIn = 0.5;
    public const double ChimeNote = 0.45;
    public const double ChimeTail = 0.3;
    public const double ChimePeak = 0.2;
    public const double FadeSeconds = 0.01;

    /// <summary>
    /// With two notes: 0.5 + 0.45 × 2 + 0.3 = 1.7 s, or 74,970 frames.
    /// </summary>
    public static double ChimeSeconds => ChimeLeadIn + ChimeNote * ChimeNotes.Length + ChimeTail;

    /// <summary>.NET's Math.Round defaults to banker's rounding — pin the mode so a value on a .5
    /// boundary doesn't round two different ways on the audio and metadata paths and drift one
    /// frame (byte-exactness).</summary>
    private static int RoundFrames(double x) => (int)Math.Round(x, MidpointRounding.AwayFromZero);

    public static double[] ProbeSamples()
    {
        // 44,100 × 1.2 = 52,920 frames.
        int n = RoundFrames(SampleRate * ProbeSeconds);
        var s = new double[n];
        for (int i = 0; i < n; i++)
            s[i] = ProbeAmplitude * Math.Sin(2.0 * Math.PI * 1000.0 * i / SampleRate);
        return s;
    }

    public static double[] ChimeSamples()
    {
        double sr = SampleRate;
        int total = RoundFrames(ChimeSeconds * sr);
        int noteN = RoundFrames(ChimeNote * sr);
        int start = RoundFrames(ChimeLeadIn * sr);
        // 441 frames; the floor of 1 keeps the envelope divisor nonzero.
        int fade = Math.Max(1, RoundFrames(FadeSeconds * sr));

        var s = new double[total];
        for (int i = 0; i < total; i++)
            s[i] = ProbeAmplitude * Math.Sin(2.0 * Math.PI * 1000.0 * i / sr);
        for (int k = 0; k < ChimeNotes.Length; k++)
        {
            double hz = ChimeNotes[k];
            // Notes run back to back, starting at frames 22,050 and 41,895; the loop bound stops
            // writes past the buffer.
            int off = start + k * noteN;
            for (int j = 0; j < noteN && off + j < total; j++)
            {
                // Distance to the nearer note edge, so the ramp fades both in and out.
                int edge = Math.Min(j, noteN - 1 - j);
                double env = edge < fade ? (double)edge / fade : 1.0;
                // Falls to e^-2.2 ≈ 0.11 by the note's end.
                double decay = Math.Exp(-2.2 * j / noteN);
                s[off + j] += ChimePeak * env * decay * Math.Sin(2.0 * Math.PI * hz * j / sr);
            }
        }
        return s;
    }

    public static byte[] ProbeWav() => Wav(ProbeSamples());

    public static byte[] ChimeWav() => Wav(ChimeSamples());

    public static byte[] Wav(IReadOnlyList<double> samples)
    {
        byte[] header = WavHeader(samples.Count);
        var data = new byte[header.Length + samples.Count * 4];
        Array.Copy(header, data, header.Length);
        int writeAt = header.Length;
        foreach (double v in samples)
        {
            // NaN becomes silence and values are clamped to ±1 before scaling, e.g. 0.0005 × 32767
            // ≈ 16.4 → 16.
            short q = (short)Math.Round(
                Math.Max(-1.0, Math.Min(1.0, double.IsNaN(v) ? 0.0 : v)) * short.MaxValue,
                MidpointRounding.AwayFromZero);
            // Each little-endian sample is written twice, as left and right, so a frame takes 4
            // bytes.
            byte lo = (byte)(q & 0xFF);
            byte hi = (byte)((q >> 8) & 0xFF);
            data[writeAt++] = lo; data[writeAt++] = hi;
            data[writeAt++] = lo; data[writeAt++] = hi;
        }
        return data;
    }

    /// <summary>Canonical PCM-WAV header (stereo, 16-bit) by manual little-endian byte
    /// packing.</summary>
    public static byte[] WavHeader(int frames)
    {
        // RIFF size is 36 + data, since the 44-byte header's first 8 bytes are not counted.
        int dataBytes = frames * 2 * (16 / 8);
        var h = new List<byte>(44);
        void Text(string s) { foreach (char c in s) h.Add((byte)c); }
        void U32(int v) { h.Add((byte)(v & 0xFF)); h.Add((byte)((v >> 8) & 0xFF)); h.Add((byte)((v >> 16) & 0xFF)); h.Add((byte)((v >> 24) & 0xFF)); }
        void U16(int v) { h.Add((byte)(v & 0xFF)); h.Add((byte)((v >> 8) & 0xFF)); }
        Text("RIFF"); U32(36 + dataBytes); Text("WAVE");
        Text("fmt "); U32(16); U16(1); U16(2);
        U32(SampleRate);
        // Byte rate 176,400; block align 4.
        U32(SampleRate * 2 * 16 / 8);
        U16(2 * 16 / 8); U16(16);
        Text("data"); U32(dataBytes);
        return h.ToArray();
    }
}
