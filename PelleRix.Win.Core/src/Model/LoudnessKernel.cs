/*
 * Keeps the loudness settings that threads share, and the per-sample-rate filter coefficients and
 * running results. LoudnessCell clamps the target both when it is constructed and when it is set.
 */
namespace PelleRix.Win.Core.Model
{
    /// The toggle and the target loudness, shared between threads and read and
    /// written without a lock.
    public sealed class LoudnessCell
    {
        private volatile bool _enabled;
        private float _target;

        public LoudnessCell(bool enabled, float target)
        {
            _enabled = enabled;
            _target = Loudness.ClampTarget(target);
        }

        public bool Enabled { get => _enabled; set => _enabled = value; }
        public float Target { get => Volatile.Read(ref _target); set => Volatile.Write(ref _target, Loudness.ClampTarget(value)); }
    }

    /// Holds the loudness filter coefficients and the running gain state for one sample rate.
    public sealed class LoudnessKernel
    {
        public const int Header = 32;

        /// <summary>
        /// The first 32 slots are fixed fields: 12 holds the gain in dB, 13 the measured loudness,
        /// 16–20 the shelf coefficients and 21–25 the high-pass coefficients. The rest holds one
        /// slot per window block.
        /// </summary>
        internal readonly double[] State;

        public int BlockFrames { get; }
        public double SampleRate { get; }

        public LoudnessKernel(double sampleRate)
        {
            // A rate that is zero or negative falls back to 48 kHz.
            double rate = sampleRate > 0 ? sampleRate : 48_000;
            SampleRate = rate;
            BlockFrames = Math.Max(1, (int)Math.Round(Loudness.BlockSeconds * rate, MidpointRounding.AwayFromZero));
            State = new double[Header + Loudness.WindowBlocks];
            double[] shelf = Loudness.ShelfCoefficients(rate);
            double[] pass = Loudness.HighPassCoefficients(rate);
            for (int c = 0; c < 5; c++)
            {
                State[16 + c] = shelf[c];
                State[21 + c] = pass[c];
            }
            // The NoLoudness sentinel makes MeasuredLUFS return null until a measurement goes
            // above it.
            State[13] = Loudness.NoLoudness;
        }

        public float GainDB => (float)State[12];
        public float? MeasuredLUFS => State[13] > Loudness.NoLoudness ? (float)State[13] : null;
    }
}
