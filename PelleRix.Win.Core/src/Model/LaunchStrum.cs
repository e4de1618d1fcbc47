/*
 * Produces a short strummed chord as interleaved 16-bit stereo samples, and wraps those samples in
 * a WAV file image. Synthesize runs each of six string frequencies through a plucked-string delay
 * line filled with noise, starting each string a little later and panning it further right. It
 * then soft-clips the mix, scales it to Peak and applies fades. Wav takes that output and writes a
 * 44-byte PCM header followed by the samples.
 */
using System.Buffers.Binary;
namespace PelleRix.Win.Core.Model
{
    public static class LaunchStrum
    {
        public const int Rate = 44100;
        /// <summary>
        /// Seconds is a compile-time constant, so Frames is fixed when the class loads; the product
        /// is truncated to whole frames.
        /// </summary>
        public static readonly int Frames = (int)(Rate * Seconds);
        public static readonly double[] Strings = { 82.41, 123.47, 164.81, 207.65, 246.94, 329.63 };
        public const double Seconds = 2.8, Peak = 0.45, FadeInSeconds = 0.004, FadeOutSeconds = 0.9;
        public const int Channels = 2, BitsPerSample = 16, HeaderBytes = 44;

        public static short[] Synthesize()
        {
            double rate = Rate;
            int frames = Frames;
            var left = new double[frames];
            var right = new double[frames];
            // The seed is fixed, so every call produces the same samples.
            uint seed = 0x9E3779B9u;
            double Noise()
            {
                // The arithmetic wraps modulo 2^32 inside unchecked. The next line maps the result
                // onto -1..1.
                seed = unchecked(seed * 1664525u + 1013904223u);
                return seed / 4294967295.0 * 2.0 - 1.0;
            }
            for (int s = 0; s < Strings.Length; s++)
            {
                double frequency = Strings[s];
                // Strings start about 24 ms apart; the second string begins at frame 1058.
                int startFrame = (int)(rate * 0.024 * s);
                // The ring holds one period in samples: 82.41 Hz gives 535 and 329.63 Hz gives
                // 134. The minimum of 2 keeps the neighbour index valid.
                int length = Math.Max(2, (int)Math.Round(rate / frequency, MidpointRounding.AwayFromZero));
                double[] ring = new double[length];
                for (int i = 0; i < length; i++) ring[i] = Noise();
                // Two passes of two-point averaging soften the raw noise burst before it sounds.
                for (int round = 0; round < 2; round++)
                {
                    var next = (double[])ring.Clone();
                    for (int i = 0; i < length; i++) next[i] = 0.5 * (ring[i] + ring[(i + 1) % length]);
                    ring = next;
                }
                // Across the six strings, feedback rises from 0.9965 to 0.9972, gain falls from
                // 0.32 to 0.22 and pan moves from 0.30 to 0.70.
                double feedback = 0.9965 + 0.0007 * s / (Strings.Length - 1);
                double bodyGain = 0.32 - 0.02 * s;
                double pan = 0.30 + 0.40 * s / (Strings.Length - 1);
                int index = 0;
                for (int frame = startFrame; frame < frames; frame++)
                {
                    double current = ring[index];
                    double next = ring[(index + 1) % length];
                    // Each sample is replaced by the average of itself and its neighbour, times
                    // feedback, so higher frequencies fade first and the whole tone decays.
                    ring[index] = feedback * 0.5 * (current + next);
                    left[frame] += current * bodyGain * (1.0 - pan);
                    right[frame] += current * bodyGain * pan;
                    index = (index + 1) % length;
                }
            }
            int fadeIn = (int)(rate * FadeInSeconds);
            int fadeOut = (int)(rate * FadeOutSeconds);
            double ceiling = 0;
            for (int i = 0; i < frames; i++)
            {
                // tanh with a drive of 1.4 rounds off peaks where strings overlap. The ceiling is
                // taken after this clipping.
                left[i] = Math.Tanh(left[i] * 1.4);
                right[i] = Math.Tanh(right[i] * 1.4);
                ceiling = Math.Max(ceiling, Math.Max(Math.Abs(left[i]), Math.Abs(right[i])));
            }
            // Scales so the loudest sample reaches Peak of full scale; silence gives a gain of 0
            // instead of dividing by zero.
            double gain = ceiling > 0 ? Peak / ceiling : 0;
            var output = new short[frames * 2];
            for (int i = 0; i < frames; i++)
            {
                double envelope = 1;
                // The fade-in ramps over the first 176 frames and the fade-out over the last 39690
                // frames. Samples are clamped to -1..1 before scaling to 32767, and left and right
                // alternate in the output.
                if (i < fadeIn) envelope = (double)i / fadeIn;
                if (i > frames - fadeOut) envelope = (double)(frames - i) / fadeOut;
                output[2 * i] = (short)(Math.Max(-1, Math.Min(1, left[i] * gain * envelope)) * 32767);
                output[2 * i + 1] = (short)(Math.Max(-1, Math.Min(1, right[i] * gain * envelope)) * 32767);
            }
            return output;
        }

        public static byte[] Wav(short[] interleaved)
        {
            // An odd count is refused because each frame needs a left and a right sample.
            if (interleaved.Length % 2 != 0) throw new ArgumentException("stereo samples come in pairs", nameof(interleaved));
            int bytesPerSample = BitsPerSample / 8;
            int dataLength = interleaved.Length * bytesPerSample;
            var result = new byte[HeaderBytes + dataLength];
            var span = result.AsSpan();
            WriteText(span, 0, "RIFF");
            // The RIFF size counts everything after its own 8 bytes: the 36 remaining header bytes
            // plus the data.
            BinaryPrimitives.WriteUInt32LittleEndian(span[4..], (uint)(36 + dataLength));
            WriteText(span, 8, "WAVE");
            WriteText(span, 12, "fmt ");
            BinaryPrimitives.WriteUInt32LittleEndian(span[16..], 16);
            // Format 1 is uncompressed PCM. The byte rate is 44100 × 2 × 2 = 176400 and the block
            // align is 4.
            BinaryPrimitives.WriteUInt16LittleEndian(span[20..], 1);
            BinaryPrimitives.WriteUInt16LittleEndian(span[22..], (ushort)Channels);
            BinaryPrimitives.WriteUInt32LittleEndian(span[24..], (uint)Rate);
            BinaryPrimitives.WriteUInt32LittleEndian(span[28..], (uint)(Rate * Channels * bytesPerSample));
            BinaryPrimitives.WriteUInt16LittleEndian(span[32..], (ushort)(Channels * bytesPerSample));
            BinaryPrimitives.WriteUInt16LittleEndian(span[34..], (ushort)BitsPerSample);
            WriteText(span, 36, "data");
            BinaryPrimitives.WriteUInt32LittleEndian(span[40..], (uint)dataLength);
            for (int i = 0; i < interleaved.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(span[(HeaderBytes + 2 * i)..], interleaved[i]);
            return result;
        }

        private static void WriteText(Span<byte> span, int at, string ascii) { for (int i = 0; i < ascii.Length; i++) span[at + i] = (byte)ascii[i]; }
    }
}
