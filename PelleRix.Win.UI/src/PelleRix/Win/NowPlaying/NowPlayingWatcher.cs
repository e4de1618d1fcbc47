/*
 * Publishes the list of system media sessions and what each one is playing, keeping the latest
 * list in Current and raising Changed when it differs. Start creates a private SystemSessions
 * helper only on Windows 10 build 17763 or later. That helper requests the session manager on a
 * pool thread and listens for session-list and per-session events. Those events are collapsed into
 * one read at a time, and each result goes through Publish, which drops lists that
 * NowPlayingMatcher.SameList reports as equal. Dispose on the watcher disposes the helper, and
 * both objects check their disposed flag under their own lock before they do any further work.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading.Tasks;

using Windows.Media.Control;

using PelleRix.Win.Core.Model;

namespace PelleRix.Win.NowPlaying;

// Observes the system media sessions and publishes what each of them is playing.
// Disposing removes the event registrations.
public sealed class NowPlayingWatcher : IDisposable
{
    /// <summary>
    /// Guards _current, _sessions, _started and _disposed, and the read of Changed inside Publish.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Starts empty and is reset to empty by Dispose, so Current never returns null.
    /// </summary>
    private IReadOnlyList<NowPlayingInfo> _current = Array.Empty<NowPlayingInfo>();
    private IDisposable? _sessions;
    /// <summary>
    /// Once set, this flag is never cleared, so Start does nothing more even if the OS check or
    /// construction failed.
    /// </summary>
    private bool _started;
    private bool _disposed;

    public event Action<IReadOnlyList<NowPlayingInfo>>? Changed;

    public IReadOnlyList<NowPlayingInfo> Current
    {
        get { lock (_gate) return _current; }
    }

    // Subscribes to the session manager. Safe to call repeatedly and a no-op when the session
    // manager cannot be created.
    public void Start()
    {
        lock (_gate)
        {
            if (_started || _disposed)
            {
                return;
            }
            // The flag is set under the lock before the slow work, so when several calls to Start
            // race, only one of them goes on.
            _started = true;
        }
        // On older builds the watcher stays idle and Current remains empty.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            return;
        }
        IDisposable? sessions;
        try
        {
            // The constructor only queues the manager request, so this catch covers only
            // exceptions thrown synchronously.
            sessions = new SystemSessions(Publish);
        }
        catch (Exception)
        {
            return;
        }
        // Dispose may run while the helper is being built; in that case the helper is never stored
        // and is disposed here instead.
        bool closed;
        lock (_gate)
        {
            closed = _disposed;
            if (!closed)
            {
                _sessions = sessions;
            }
        }
        if (closed)
        {
            sessions.Dispose();
        }
    }

    public void Dispose()
    {
        IDisposable? sessions;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            sessions = _sessions;
            _sessions = null;
            // Current is cleared, but Changed is not raised for the clearing.
            _current = Array.Empty<NowPlayingInfo>();
        }
        sessions?.Dispose();
        // Publish also checks _disposed under the lock, so a refresh that finishes later does not
        // store or raise anything.
        Changed = null;
    }

    private void Publish(IReadOnlyList<NowPlayingInfo> list)
    {
        Action<IReadOnlyList<NowPlayingInfo>>? changed;
        lock (_gate)
        {
            // An unchanged list is ignored, for example when a playback event leaves every title,
            // artist and state the same.
            if (_disposed || NowPlayingMatcher.SameList(_current, list))
            {
                return;
            }
            _current = list;
            // The handler is copied under the lock and invoked after the lock is released, so
            // other threads are not blocked while subscribers run.
            changed = Changed;
        }
        // A failing handler must not break the refresh loop.
        try
        {
            changed?.Invoke(list);
        }
        catch (Exception)
        {
        }
    }

    [SupportedOSPlatform("windows10.0.17763.0")]
    private sealed class SystemSessions : IDisposable
    {
        /// <summary>
        /// This lock is separate from the watcher's; it guards the manager, the hooked sessions and
        /// the refresh flags.
        /// </summary>
        private readonly object _gate = new();
        private readonly Action<IReadOnlyList<NowPlayingInfo>> _publish;
        private GlobalSystemMediaTransportControlsSessionManager? _manager;
        /// <summary>
        /// Holds the sessions that currently carry this helper's handlers; Dispose swaps in a new
        /// empty list and unhooks the old one outside the lock.
        /// </summary>
        private List<GlobalSystemMediaTransportControlsSession> _hooked = new();
        private bool _disposed;
        /// <summary>
        /// _refreshing is true while a RefreshLoopAsync runs, and _again records requests that
        /// arrive during it.
        /// </summary>
        private bool _refreshing;
        private bool _again;

        public SystemSessions(Action<IReadOnlyList<NowPlayingInfo>> publish)
        {
            _publish = publish;
            // The projection call may hit the runtime on first use; never block the caller.
            _ = Task.Run(StartAsync);
        }

        private async Task StartAsync()
        {
            try
            {
                GlobalSystemMediaTransportControlsSessionManager manager =
                    await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
                lock (_gate)
                {
                    // Dispose may have run during the await; returning here keeps SessionsChanged
                    // from being attached to a manager that is never unhooked.
                    if (_disposed)
                    {
                        return;
                    }
                    _manager = manager;
                    manager.SessionsChanged += OnSessionsChanged;
                }
                // Hooking and then reading right away publishes the initial state without waiting
                // for a first event.
                Rehook();
                RequestRefresh();
            }
            catch (Exception)
            {
            }
        }

        private void OnSessionsChanged(
            GlobalSystemMediaTransportControlsSessionManager sender,
            SessionsChangedEventArgs args)
        {
            Rehook();
            RequestRefresh();
        }

        private void OnMediaPropertiesChanged(
            GlobalSystemMediaTransportControlsSession sender,
            MediaPropertiesChangedEventArgs args)
        {
            RequestRefresh();
        }

        private void OnPlaybackInfoChanged(
            GlobalSystemMediaTransportControlsSession sender,
            PlaybackInfoChangedEventArgs args)
        {
            RequestRefresh();
        }

        // Drops the handlers of the previous session list and attaches them to the current one.
        private void Rehook()
        {
            lock (_gate)
            {
                if (_disposed || _manager is null)
                {
                    return;
                }
                // Old handlers are removed first, so sessions that are still present end up with
                // exactly one handler pair after re-adding.
                foreach (GlobalSystemMediaTransportControlsSession session in _hooked)
                {
                    Unhook(session);
                }
                _hooked.Clear();
                try
                {
                    foreach (GlobalSystemMediaTransportControlsSession session in _manager.GetSessions())
                    {
                        try
                        {
                            session.MediaPropertiesChanged += OnMediaPropertiesChanged;
                            session.PlaybackInfoChanged += OnPlaybackInfoChanged;
                            _hooked.Add(session);
                        }
                        catch (Exception)
                        {
                            // A half-done subscription is undone, because a session that is not in
                            // _hooked would never be unhooked later.
                            Unhook(session);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void Unhook(GlobalSystemMediaTransportControlsSession session)
        {
            try
            {
                session.MediaPropertiesChanged -= OnMediaPropertiesChanged;
            }
            catch (Exception)
            {
            }
            // Each removal has its own try, so a failure on one event does not skip the other.
            try
            {
                session.PlaybackInfoChanged -= OnPlaybackInfoChanged;
            }
            catch (Exception)
            {
            }
        }

        // Only one read runs at a time; a burst of notifications during a read collapses into
        // one additional read.
        private void RequestRefresh()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                // For example, three notifications during a read set _again only once and cause
                // one extra read.
                if (_refreshing)
                {
                    _again = true;
                    return;
                }
                _refreshing = true;
            }
            // The task is discarded; RefreshLoopAsync catches read failures itself.
            _ = RefreshLoopAsync();
        }

        private async Task RefreshLoopAsync()
        {
            while (true)
            {
                IReadOnlyList<NowPlayingInfo> list;
                try
                {
                    // With ConfigureAwait(false), the rest of the loop, including Publish and the
                    // Changed handlers, may run on a pool thread.
                    list = await ReadAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A failed read publishes an empty list, which clears a non-empty Current.
                    list = Array.Empty<NowPlayingInfo>();
                }
                lock (_gate)
                {
                    if (_disposed)
                    {
                        _refreshing = false;
                        break;
                    }
                }
                _publish(list);
                lock (_gate)
                {
                    // _refreshing is cleared under the same lock RequestRefresh checks, so a
                    // request that arrives afterwards starts a new loop instead of being lost.
                    if (!_again || _disposed)
                    {
                        _again = false;
                        _refreshing = false;
                        break;
                    }
                    _again = false;
                }
            }
        }

        private async Task<IReadOnlyList<NowPlayingInfo>> ReadAsync()
        {
            GlobalSystemMediaTransportControlsSessionManager? manager;
            lock (_gate)
            {
                manager = _manager;
            }
            var list = new List<NowPlayingInfo>();
            // The manager is null before StartAsync finishes or after Dispose, which yields an
            // empty list.
            if (manager is null)
            {
                return list;
            }
            foreach (GlobalSystemMediaTransportControlsSession session in manager.GetSessions())
            {
                try
                {
                    // Missing ids, titles and artists become empty strings, and only the Playing
                    // status counts as playing, so paused or stopped sessions report false.
                    string appId = session.SourceAppUserModelId ?? "";
                    GlobalSystemMediaTransportControlsSessionPlaybackInfo? playback = session.GetPlaybackInfo();
                    bool playing = playback is not null
                        && playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                    GlobalSystemMediaTransportControlsSessionMediaProperties? properties =
                        await session.TryGetMediaPropertiesAsync();
                    // A session that throws is left out, and the remaining sessions are still
                    // listed.
                    list.Add(new NowPlayingInfo(appId, properties?.Title ?? "", properties?.Artist ?? "", playing));
                }
                catch (Exception)
                {
                }
            }
            return list;
        }

        public void Dispose()
        {
            GlobalSystemMediaTransportControlsSessionManager? manager;
            List<GlobalSystemMediaTransportControlsSession> hooked;
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                manager = _manager;
                _manager = null;
                hooked = _hooked;
                _hooked = new List<GlobalSystemMediaTransportControlsSession>();
            }
            // Handlers are removed outside the lock, after the flag is set, so any event already
            // in flight returns early in RequestRefresh or Rehook.
            if (manager is not null)
            {
                try
                {
                    manager.SessionsChanged -= OnSessionsChanged;
                }
                catch (Exception)
                {
                }
            }
            foreach (GlobalSystemMediaTransportControlsSession session in hooked)
            {
                Unhook(session);
            }
        }
    }
}
