/*
 * Plays a short success sound through one WPF MediaPlayer that is created on first use.
 * PlaySuccess wraps everything in a catch-all, so a missing file, a missing WPF runtime or a
 * playback error never reaches the caller. EnsureLoaded builds and opens the player once, behind a
 * double-checked lock. Opening is asynchronous, so a play request made before MediaOpened is
 * remembered in _pendingPlay and carried out by that event handler.
 */
using System;
using System.IO;
using System.Windows.Media;

namespace BrilaTro.Services
{
    /// <summary>Barkod okutma başarısında çalınan kısa ses (WPF MediaPlayer).</summary>
    internal static class PosScanSound
    {
        /// <summary>
        /// Serializes player creation, so two callers that both pass the first _openRequested check
        /// still build only one MediaPlayer.
        /// </summary>
        private static readonly object Gate = new object();
        private const string RelativePath = @"Assets\Audio\game-bonus-02.mp3";

        // Typed object and used only in PlayCore/EnsureLoaded, so a runtime without WPF (Mono)
        // fails inside PlaySuccess's try rather than when this class loads.
        private static object _player;
        /// <summary>
        /// Set only after a player has been assigned; while the file is missing it stays false, so
        /// every call checks the disk again.
        /// </summary>
        private static bool _openRequested;
        private static bool _mediaReady;
        /// <summary>
        /// Records a play requested before MediaOpened fired; the MediaOpened handler consumes it
        /// once and clears it.
        /// </summary>
        private static bool _pendingPlay;

        public static void PlaySuccess()
        {
            try
            {
                PlayCore();
            }
            catch
            {
                // yok say
            }
        }

        /// <summary>
        /// NoInlining keeps the MediaPlayer cast and calls in their own method, so they are
        /// resolved when this method runs inside PlaySuccess's try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void PlayCore()
        {
            {
                EnsureLoaded();
                var player = (MediaPlayer)_player;
                if (player == null) return;
                // Playback is still attempted below even when the media is not ready; the pending
                // flag makes MediaOpened start it again once loading finishes.
                if (!_mediaReady) _pendingPlay = true;

                player.Stop();
                // Rewinding to zero makes rapid repeated scans restart the sound instead of
                // continuing a half-played one.
                player.Position = TimeSpan.Zero;
                player.Play();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void EnsureLoaded()
        {
            if (_openRequested) return;
            lock (Gate)
            {
                if (_openRequested) return;
                // Resolved against the application base directory, so the asset must be deployed
                // next to the executable.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RelativePath);
                if (!File.Exists(path)) return;

                var player = new MediaPlayer();
                // A failed open clears readiness, so later plays set _pendingPlay again.
                player.MediaFailed += (_, __) => _mediaReady = false;
                player.MediaOpened += (_, __) =>
                {
                    _mediaReady = true;
                    if (!_pendingPlay) return;
                    _pendingPlay = false;
                    try
                    {
                        player.Position = TimeSpan.Zero;
                        player.Play();
                    }
                    catch
                    {
                        // ignore
                    }
                };
                player.Volume = 0.65;
                player.Open(new Uri(path, UriKind.Absolute));
                _player = player;
                _openRequested = true;
            }
        }
    }
}
