using PelleRix.Win.Core.Engine;

namespace PelleRix.Win.Core.Model;

/// <summary>One speaker row of the sheet: what is known about it and where it is.</summary>
public sealed class CalibrationRow {
    /// <summary>Builds a row.</summary>
    public CalibrationRow(string id, string name, bool ticked) {
        Id = id; Name = name; Ticked = ticked;
    }

    /// <summary>The output's UID.</summary>
    public string Id { get; }

    /// <summary>How the screen words it.</summary>
    public string Name { get; }

    /// <summary>Whether it takes part in the measurement.</summary>
    public bool Ticked { get; internal set; }

    /// <summary>What the row shows now.</summary>
    public CalibrationRowState State { get; internal set; }

    /// <summary>
    /// The measurement, when <see cref="CalibrationRowState.Measured"/>;
    /// otherwise null.
    /// </summary>
    public SpeakerLatency? Latency { get; internal set; }

    /// <summary>Why the row was not measured, already worded.</summary>
    public string? Problem { get; internal set; }
}

/// <summary>
/// The calibration sheet, as it exists whether or not its window does.
/// </summary>
/// <remarks>
/// Holds which speakers take part, where each of them is in the
/// measurement and what the last one measured; a view reads it and
/// subscribes to <see cref="Changed"/>.
/// </remarks>
public sealed class CalibrationSession {
    /// <summary>What is said when the microphone may not be used.</summary>
    public const string DeniedText =
        "PelleRix can't use the microphone. Allow it in Settings › Privacy & security › Microphone, then try again.";

    /// <summary>What an empty microphone reference means, for a line and for a log.</summary>
    public const string NoMicrophoneText =
        "No microphone to listen with (a Bluetooth microphone is not used: it would drop the headset to call quality).";

    /// <summary>What an outcome with too few speakers measured means, for a line and for a log.</summary>
    public const string TooFewText =
        "Fewer than two speakers were measured: nothing to line up.";

    /// <summary>What a row that vanished mid-run is said to be, for the screen and the log.</summary>
    public const string NotConnectedText = "not connected";

    private readonly List<CalibrationRow> _rows = [];
    private readonly Queue<string> _queue = [];

    private CancellationTokenSource? _cts;

    /// <summary>
    /// The pause between speakers, half a second by default. Settable,
    /// so a test of the queue need not wait between its rows.
    /// </summary>
    public TimeSpan PauseBetween { get; set; } = TimeSpan.FromSeconds(0.5);

    /// <summary>
    /// Generation of the current measurement: bumped on every start and
    /// every cancel, so a run that outlives its measurement has nothing
    /// left to write into.
    /// </summary>
    private int _generation;

    /// <summary>The sheet in the order the screen draws it.</summary>
    public IReadOnlyList<CalibrationRow> Rows => _rows;

    /// <summary>True while a measurement is playing them through.</summary>
    public bool Running { get; private set; }

    /// <summary>
    /// The outcome line of the last measurement or apply, or null.
    /// </summary>
    public string? Message { get; private set; }

    /// <summary>True once the delays of the current reading have been applied.</summary>
    public bool Applied { get; private set; }

    /// <summary>Raised whenever anything on the sheet changes.</summary>
    public event Action? Changed;

    private void Notify() => Changed?.Invoke();

    /// <summary>
    /// Starts the sheet from the playback devices: every speaker in
    /// <paramref name="inUse"/> takes part and comes first, the rest
    /// follow unticked. Nothing is loaded while a measurement runs.
    /// </summary>
    public void Load(
        IEnumerable<(string uid, string name)> outputs, IReadOnlySet<string> inUse) {
        // The sheet is never rebuilt under a running measurement, so the queued ids always match
        // rows.
        if (Running) return;
        var all = outputs.ToList();
        _rows.Clear();
        // Ticked rows come first, then the rest, each group keeping the order of the outputs.
        foreach (var o in all.Where(o => inUse.Contains(o.uid)))
            _rows.Add(new CalibrationRow(o.uid, o.name, true));
        foreach (var o in all.Where(o => !inUse.Contains(o.uid)))
            _rows.Add(new CalibrationRow(o.uid, o.name, false));
        Notify();
    }

    /// <summary>Whether <paramref name="id"/>'s checkbox is on.</summary>
    public bool IsTicked(string id) => _rows.FirstOrDefault(r => r.Id == id)?.Ticked ?? false;

    /// <summary>
    /// Ticks or unticks a row. Not while a measurement runs.
    /// </summary>
    public void SetTicked(string id, bool on) {
        if (Running) return;
        var row = _rows.FirstOrDefault(r => r.Id == id);
        if (row == null || row.Ticked == on) return;
        row.Ticked = on;
        Notify();
    }

    /// <summary>How many of the rows are ticked.</summary>
    public int TickedCount => _rows.Count(r => r.Ticked);

    /// <summary>
    /// The delays this sheet would apply: only the ticked, measured
    /// speakers take part.
    /// </summary>
    public Dictionary<string, int> Delays {
        get {
            // Ids are compared ordinally here, case and all.
            var medians = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var r in _rows)
                if (r.Ticked && r.State == CalibrationRowState.Measured && r.Latency is { } l)
                    medians[r.Id] = l.Median;
            return SpeakerCalibration.Delays(medians);
        }
    }

    /// <summary>Every speaker's name at its UID, for the log.</summary>
    public Dictionary<string, string> Names {
        get {
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var r in _rows) names[r.Id] = r.Name;
            return names;
        }
    }

    /// <summary>Whether the sheet holds a measured, unapplied reading.</summary>
    public bool CanApply => !Running && !Applied && Delays.Count >= 2;

    /// <summary>Whether a measurement could start now.</summary>
    public bool CanStart => !Running && TickedCount > 0;

    /// <summary>
    /// Measures every ticked speaker, one at a time.
    /// The result is the sheet, saying where each one is.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Permission and the microphone are checked before the sheet is
    /// touched; without them only <see cref="Message"/> says why.
    /// </para>
    /// <para>
    /// <paramref name="exists"/> is asked per speaker before it plays.
    /// A speaker that has vanished is Failed, and the measurement
    /// continues with the rest.
    /// </para>
    /// <para>
    /// <b>Cancellation</b> bumps the generation, and every resumption
    /// checks it first: nothing measured for a run that was cancelled
    /// reaches the sheet.
    /// </para>
    /// </remarks>
    public async Task StartAsync(
        ICalibrationIO io, Func<string, bool>? exists = null) {
        // This also stops a second start while one is already running.
        if (!CanStart) return;
        // The previous outcome is cleared even when the checks below refuse the start.
        Applied = false;
        Message = null;

        // A missing IO is reported the same way as a refused microphone.
        if (io is null || !io.MicrophoneAllowed) {
            Message = DeniedText;
            Notify();
            return;
        }
        if (io.MicrophoneName is null) {
            Message = NoMicrophoneText;
            Notify();
            return;
        }

        // The queue follows the sheet order. Every row loses its old reading, so a stale latency
        // can't feed the delays.
        _queue.Clear();
        foreach (var r in _rows) {
            if (r.Ticked) _queue.Enqueue(r.Id);
            r.State = r.Ticked ? CalibrationRowState.Waiting : CalibrationRowState.Idle;
            r.Latency = null;
            r.Problem = null;
        }

        // Cancel tolerates the disposed source, so the old one can be disposed here.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Captured once. Every await below is followed by a comparison with this value, so a
        // cancelled or restarted run stops writing.
        var gen = ++_generation;
        Running = true;
        Notify();

        while (gen == _generation && Running && _queue.Count > 0) {
            var id = _queue.Dequeue();
            var row = _rows.FirstOrDefault(r => r.Id == id);
            if (row == null) continue;

            // Checked just before the speaker plays, so a device that left during earlier takes is
            // caught here.
            if (exists != null && !exists(id)) {
                Fail(row, NotConnectedText);
                Notify();
                continue;
            }

            row.State = CalibrationRowState.Measuring;
            Notify();

            CalibrationTake take;
            try {
                take = await io.PlayAndRecordAsync(id, ct);
            } catch (OperationCanceledException) {
                // Cancel already reset what was Measuring to Idle, under
                // a new generation: nothing left to say.
                return;
            } catch (Exception ex) {
                // Any other error becomes a failed take for this speaker only. The queue carries
                // on.
                take = CalibrationTake.Failed(ex.Message);
            }
            if (gen != _generation) return;

            SpeakerMeasureResult result;
            if (take.Problem != null) {
                result = new SpeakerMeasureResult(null, null);
            } else {
                // The analysis runs on the thread pool, off the caller's context.
                result = await Task.Run(() => Analyse(take));
            }
            if (gen != _generation) return;

            if (take.Problem != null) Fail(row, take.Problem);
            else if (result.Latency is { } latency) {
                row.State = CalibrationRowState.Measured;
                row.Latency = latency;
            } else {
                Fail(row, result.Failure?.Description ?? "nothing heard");
            }
            Notify();

            // There is no pause after the last speaker.
            if (_queue.Count > 0 && PauseBetween > TimeSpan.Zero) {
                try { await Task.Delay(PauseBetween, ct); }
                catch (OperationCanceledException) { return; }
                if (gen != _generation) return;
            }
        }

        if (gen != _generation) return;
        Running = false;
        // A run with a single ticked speaker ends with no message. The warning is only given when
        // two or more were ticked.
        if (Delays.Count < 2 && TickedCount >= 2) Message = TooFewText;
        Notify();
    }

    private static void Fail(CalibrationRow row, string why) {
        row.State = CalibrationRowState.Failed;
        row.Latency = null;
        row.Problem = why;
    }

    /// <summary>
    /// Measures one take: finds the clicks in the recording and compares
    /// them with when they were played.
    /// </summary>
    public static SpeakerMeasureResult Analyse(CalibrationTake take) {
        // An empty recording or an unusable rate is reported as zero clicks rather than analysed.
        if (take.Recording.Length == 0 || take.RecordingRate <= 0.0)
            return new SpeakerMeasureResult(null, SpeakerCalibrationFailure.TooFewClicks(0));
        var template = SpeakerCalibration.ClickTemplate(take.RecordingRate);
        var arrivals = SpeakerCalibration.DetectArrivals(
            take.Recording, template, take.RecordingRate, SpeakerCalibration.ClickCount);
        var emitted = SpeakerCalibration.Emitted(take.TrainOffsetSeconds);
        return SpeakerCalibration.Measure(arrivals, emitted);
    }

    /// <summary>
    /// Stops the measurement. What was Waiting or Measuring goes back to Idle.
    /// </summary>
    public void Cancel() {
        // The generation is bumped first, so any pending resumption of StartAsync sees the
        // mismatch and returns.
        _generation++;
        // The source may already be disposed by a later start. Cancelling is then a no-op.
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        _queue.Clear();
        // Measured and Failed rows keep their state. Only unfinished rows go back to Idle.
        if (Running) {
            foreach (var r in _rows)
                if (r.State is CalibrationRowState.Measuring or CalibrationRowState.Waiting)
                    r.State = CalibrationRowState.Idle;
        }
        Running = false;
        Notify();
    }

    /// <summary>
    /// Records that the sheet's delays have been written, with the line
    /// the screen shows.
    /// </summary>
    public void MarkApplied(string line) {
        Applied = true;
        Message = line;
        Notify();
    }

    /// <summary>What one row's second line says, for the screen.</summary>
    public string Status(CalibrationRow row) {
        switch (row.State) {
            case CalibrationRowState.Waiting: return "Waiting";
            case CalibrationRowState.Measuring: return "Listening…";
            case CalibrationRowState.Measured: {
                if (row.Latency is { } l) {
                    // The median is in seconds; the figure is whole milliseconds.
                    int ms = (int)Alignment.RoundAway(l.Median * 1000);
                    // The delay is shown only for a row that takes part in the current delays.
                    return Delays.TryGetValue(row.Id, out int delay)
                        ? $"{ms} ms measured, delay {delay} ms"
                        : $"{ms} ms measured";
                }
                break;
            }
            case CalibrationRowState.Failed:
                return "Not measured: " + row.Problem;
        }
        // A Measured row without a latency also falls through to here.
        return row.Ticked ? "Ready" : "Not measured";
    }
}
