using System;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using PelleRix.Win.Core.Model;

namespace PelleRix.Win.UI
{
    /// <summary>
    /// Plays the synthesized launch strum off the UI thread, keeping the player and its
    /// stream alive until the next play replaces them.
    /// </summary>
    internal static class LaunchStrumPlayer
    {
        private static readonly object Gate = new object();
        private static SoundPlayer _player;
        private static MemoryStream _stream;

        public static void Play(Action<string> log)
        {
            // Synthesis and the WAV build run on a pool thread so launch is not held up.
            Task.Run(() =>
            {
                try
                {
                    var wav = LaunchStrum.Wav(LaunchStrum.Synthesize());
                    var stream = new MemoryStream(wav, writable: false);
                    var player = new SoundPlayer(stream);
                    // Locked so concurrent plays cannot both dispose the same old player or leave
                    // one undisposed.
                    lock (Gate)
                    {
                        // A new play disposes the previous player and its stream.
                        _player?.Dispose();
                        _stream?.Dispose();
                        _player = player;
                        _stream = stream;
                    }
                    // Play returns at once; the fields keep player and stream alive while it
                    // sounds.
                    player.Play();
                }
                catch (Exception ex)
                {
                    // A failed strum is logged and never thrown; log may be null.
                    log?.Invoke("launch sound: not played (" + ex.GetType().Name + ": " + ex.Message + ")");
                }
            });
        }
    }
}
