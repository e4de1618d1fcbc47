using System;
using System.Collections.Generic;

namespace PelleRix.Win.Core.Model
{
    /// <summary>
    /// One output buffer handed to the delay processor: interleaved float samples and the
    /// number of channels they are interleaved over.
    /// </summary>
    public sealed class DelayBuffer
    {
        public DelayBuffer(float[] data, int channels)
        {
            Data = data;
            Channels = channels;
        }

        public float[] Data { get; }
        public int Channels { get; }
    }

    /// <summary>
    /// The per-stream delay processor's entire mutable state: a ring of Frames sample pairs
    /// (left at 2f, right at 2f+1), the write position (State[0]) and the consecutive-silence
    /// count (State[1]).
    /// </summary>
    public sealed class DelayKernel
    {
        public DelayKernel(int frames)
        {
            // The clamp matches MaxDelayFrames, which is 1.5 s at 192000 Hz; negative requests
            // become 0.
            int clamped = Math.Max(0, Math.Min(frames, Alignment.MaxDelayFrames));
            Frames = clamped;
            // With zero frames there is no ring, and Process returns without touching the buffers.
            Ring = clamped > 0 ? new float[2 * clamped] : null;
            State = new int[2];
        }

        public float[] Ring { get; }
        public int[] State { get; }
        public int Frames { get; }
        /// <summary>
        /// Once the silence count reaches Frames, every ring slot holds a silent frame, so
        /// discarding the kernel drops no audio.
        /// </summary>
        public bool IsDrained => Frames == 0 || State[1] >= Frames;
    }

    public static class Alignment
    {
        public const double MaxDelaySeconds = 1.5;
        public const int MaxDelayFrames = 288_000;
        public const double QuantumSeconds = 0.001;
        public const double RebuildThresholdSeconds = 0.005;

        internal static double RoundAway(double x)
        {
            return Math.Round(x, MidpointRounding.AwayFromZero);
        }

        /// <summary>TotalDelay = min(automatic (non-negative) + manual/1000, 1.5 s).</summary>
        public static double TotalDelay(double automatic, int manualMilliseconds)
        {
            // A NaN, infinite or negative automatic part counts as 0, and so does a negative
            // manual part.
            double a = double.IsFinite(automatic) ? Math.Max(0.0, automatic) : 0.0;
            double m = Math.Max(0, manualMilliseconds) / 1000.0;
            // E.g. 1.2 s automatic plus 500 ms manual is 1.7 s, capped to 1.5 s.
            return Math.Min(a + m, MaxDelaySeconds);
        }

        /// <summary>
        /// d_i per output: T = max_i(L_i) with each L clamped at 0, quantum 1 ms,
        /// d = round_HalfUp(min(T-L, 1.5 s)/1ms)×1ms, sub-quantum result →0.
        /// latencies arrive in the caller's output order.
        /// </summary>
        public static IReadOnlyList<double> Delays(IReadOnlyList<double> latencies)
        {
            if (latencies.Count == 0)
            {
                return new List<double>();
            }

            // Every term is clamped to at least 0, so a non-empty list always leaves maximum at 0
            // or above.
            double maximum = double.NegativeInfinity;
            foreach (double l in latencies)
            {
                maximum = Math.Max(maximum, double.IsFinite(l) ? Math.Max(0.0, l) : 0.0);
            }

            var result = new List<double>(latencies.Count);
            foreach (double l in latencies)
            {
                double clamped = double.IsFinite(l) ? Math.Max(0.0, l) : 0.0;
                // The slowest output waits 0. E.g. latencies 0.012 and 0.0304 give waits of about
                // 18.4 ms, which rounds to 0.018, and 0.
                double wait = Math.Min(maximum - clamped, MaxDelaySeconds);
                double d = RoundAway(wait / QuantumSeconds) * QuantumSeconds;
                result.Add(d < QuantumSeconds ? 0.0 : d);
            }
            return result;
        }

        /// <summary>Frames(s, rate) = 0 for non-finite/<=0 inputs, min(round_HalfUp(s*rate), 288000).</summary>
        public static int Frames(double seconds, double rate)
        {
            // The !(rate > 0) test also rejects a NaN rate.
            if (!double.IsFinite(seconds) || seconds <= 0.0 || !(rate > 0.0))
            {
                return 0;
            }
            // E.g. 0.0125 s at 48000 Hz is 600 frames, and 2 s at 192000 Hz is 384000, capped to
            // 288000.
            return (int)Math.Min(MaxDelayFrames, RoundAway(seconds * rate));
        }

        /// <summary>(deviceFrames + safetyFrames + bufferFrames + streamFrames) / rate.</summary>
        public static double LatencySeconds(uint deviceFrames, uint safetyFrames, uint bufferFrames,
                                            uint streamFrames, double rate)
        {
            if (!(rate > 0.0))
            {
                return 0.0;
            }
            // The first term is cast to double, so the four uint values are summed without
            // wrapping.
            return ((double)deviceFrames + safetyFrames + bufferFrames + streamFrames) / rate;
        }

        /// <summary>
        /// Per-buffer delay handling: when the kernel has no ring the buffers are untouched;
        /// otherwise the first two output channels (left, then right) are located across the
        /// buffers and each frame swaps those samples with its ring slot while counting
        /// consecutive all-zero frames (an int saturating at 2147483646).
        /// </summary>
        public static void Process(DelayKernel k, IReadOnlyList<DelayBuffer> output)
        {
            float[] ring = k.Ring;
            if (ring == null || k.Frames <= 0)
            {
                return;
            }

            // The two channels and the row count, gathered by channel position across the
            // buffers: the left is the first channel, the right the second, each with its own
            // buffer's stride. A right channel is only taken once a left has been found.
            float[] left = null, right = null;
            int leftStart = 0, rightStart = 0, leftStride = 1, rightStride = 1, rows = 0;
            int position = 0;
            foreach (DelayBuffer b in output)
            {
                // position counts the channels seen so far; once the first two are located, later
                // buffers are irrelevant.
                if (position >= 2)
                {
                    break;
                }
                int c = b.Channels;
                // A buffer with no channels is skipped and does not advance the channel position.
                if (c > 0)
                {
                    // Integer division ignores a trailing partial frame.
                    int available = b.Data.Length / c;
                    for (int j = 0; j < c && position + j < 2; j++)
                    {
                        if (position + j == 0)
                        {
                            left = b.Data;
                            leftStart = j;
                            leftStride = c;
                            rows = available;
                        }
                        else if (left != null)
                        {
                            right = b.Data;
                            rightStart = j;
                            rightStride = c;
                            // rows is the smaller frame count, so both channels stay in bounds for
                            // every row.
                            rows = Math.Min(rows, available);
                        }
                    }
                    // The position moves past every channel of this buffer, even the ones that
                    // were not taken.
                    position += c;
                }
            }
            if (left == null || rows <= 0)
            {
                return;
            }

            int frames = k.Frames;
            // A stored write position outside the ring restarts at 0 rather than indexing out of
            // range.
            int w = k.State[0] >= 0 && k.State[0] < frames ? k.State[0] : 0;
            int silence = k.State[1];

            for (int row = 0; row < rows; row++)
            {
                int i = leftStart + row * leftStride;
                float speaker0 = left[i];
                float speaker1 = right != null ? right[rightStart + row * rightStride] : 0f;

                // Each channel emits its ring slot and the ring receives the incoming sample;
                // without a right channel its slot receives silence.
                left[i] = ring[2 * w];
                if (right != null)
                {
                    right[rightStart + row * rightStride] = ring[2 * w + 1];
                }
                ring[2 * w] = speaker0;
                ring[2 * w + 1] = speaker1;

                // Without a right channel speaker1 is 0, so silence depends on the left sample
                // alone.
                if (speaker0 == 0f && speaker1 == 0f)
                {
                    // Saturating keeps the count from wrapping negative, which would make
                    // IsDrained false again.
                    if (silence < 2147483646)
                    {
                        silence++;
                    }
                }
                else
                {
                    silence = 0;
                }

                w++;
                if (w >= frames)
                {
                    w = 0;
                }
            }

            // Written back so the next buffer continues where this one stopped.
            k.State[0] = w;
            k.State[1] = silence;
        }
    }
}
