using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using DilemmaDesktop.Models;
using DilemmaDesktop.NativeRuntime.Capture;
using DilemmaDesktop.NativeRuntime.Controller;
using DilemmaDesktop.NativeRuntime.Detection;
using DilemmaDesktop.NativeRuntime.Gameplay;
using DilemmaDesktop.NativeRuntime.Preview;
using DilemmaDesktop.NativeRuntime.Settings;
using OpenCvSharp;

namespace DilemmaDesktop.NativeRuntime.Runtime;

/// <summary>
/// One run of the script. The controller thread reads the pad, ticks QuickStopManager and
/// RhythmSequenceManager through one ControllerBridge, completes shots from the meter readings and
/// sends the composed pad to the output. The capture thread reads frames, reads the meter and hands
/// the frames to the preview.
/// </summary>
internal sealed class RuntimeLoop : IDisposable
{
    private const float StickShotThreshold = 0.79f;
    private readonly IPhysicalController _pad;
    private readonly IControllerOutput _output;
    private readonly ICaptureSource? _capture;
    private readonly Action<string> _log;
    private readonly ControllerBridge _bridge = new();
    private readonly QuickStopManager _quickStop;
    private readonly RhythmSequenceManager _rhythm;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Thread> _threads = new();
    private volatile LoopSettings _settings;
    private volatile bool _rawClip;
    private MeterReadingBox? _pendingReading;
    private readonly object _statesGate = new();
    private ControllerState _lastPhysical;
    private ControllerState _lastOutput;
    private ShotKind _shot;
    private long _shotStart;
    private bool _shotCompleted;
    private bool _padLost;
    private string? _lastError;
    private long _framesCaptured;
    private long _framesDetected;
    private double _captureFps;

    internal RuntimeLoop(IPhysicalController pad, IControllerOutput output, ICaptureSource? capture, PreviewWorker? preview, LoopSettings settings, Action<string> log)
    {
        _pad = pad;
        _output = output;
        _capture = capture;
        Preview = preview;
        _settings = settings;
        _log = log;
        _quickStop = new QuickStopManager(_bridge, log);
        _rhythm = new RhythmSequenceManager(_bridge, _quickStop);
    }

    public PreviewWorker? Preview { get; }

    public void Apply(LoopSettings settings) => _settings = settings;

    public void SetRawClipEnabled(bool enabled)
    {
        _rawClip = enabled;
        Preview?.SetRawClipEnabled(enabled);
    }

    public (ControllerState Physical, ControllerState Output, bool IsXbox) States
    {
        get
        {
            lock (_statesGate)
                return (_lastPhysical, _lastOutput, _pad.IsXbox);
        }
    }

    public RuntimeStatus Status(string mode) => new(true, mode, _pad.Name, Volatile.Read(ref _captureFps), Volatile.Read(ref _captureFps),
        Interlocked.Read(ref _framesCaptured), Interlocked.Read(ref _framesDetected), _lastError);

    public void Start()
    {
        _threads.Add(new Thread(RunController) { Name = "Dilemma Controller", IsBackground = true, Priority = ThreadPriority.Highest });
        if (_capture is not null)
            _threads.Add(new Thread(RunCapture) { Name = "Dilemma Capture", IsBackground = true });
        foreach (var thread in _threads)
            thread.Start();
    }

    /// <summary>
    /// One controller frame. reading is the meter reading of a new capture frame, or null when
    /// none came since the last step.
    /// </summary>
    internal void Step(MeterReading? reading)
    {
        ControllerState physical;
        try
        {
            physical = _pad.Read();
            if (_padLost)
                _log("Controller input resumed.");
            _padLost = false;
        }
        catch (InvalidOperationException ex)
        {
            // While the pad is away the output rests at neutral and the managers let go.
            if (!_padLost)
            {
                _lastError = ex.Message;
                _log(ex.Message);
                _quickStop.Cancel();
                _rhythm.Cancel();
                _output.Neutralize();
            }
            _padLost = true;
            return;
        }

        var settings = _settings;
        _quickStop.Tick(settings.Snapshot, physical);
        _rhythm.UpdateButtonHold(settings.Snapshot, physical);
        TrackShot(settings, physical, reading);
        _rhythm.Tick();
        var output = _bridge.Compose(physical);
        var blocked = _quickStop.CurrentBlockedButton;
        if (blocked != PadButton.None)
            output = output with { Buttons = output.Buttons & ~blocked };
        _output.Send(output);
        lock (_statesGate)
        {
            _lastPhysical = physical;
            _lastOutput = output;
        }
    }

    /// <summary>
    /// A shot starts when its input goes down and is completed once, when the meter fill reaches
    /// the timing threshold (or, with No Meter, when the No Meter time has passed).
    /// </summary>
    private void TrackShot(LoopSettings settings, in ControllerState pad, MeterReading? reading)
    {
        var kind = CurrentShot(settings, pad);
        if (kind != _shot)
        {
            _shot = kind;
            _shotStart = Stopwatch.GetTimestamp();
            _shotCompleted = false;
        }
        if (kind == ShotKind.None || _shotCompleted)
            return;

        var threshold = settings.Number(settings.TimingKey(kind));
        if (pad.L2 > 0.5f)
        {
            if (settings.Text("l2_stick_modifier") == "no_dip")
                threshold += settings.Number("no_dip_timing");
            else if (kind is ShotKind.Stick or ShotKind.StickRhythm)
                threshold += settings.Number("post_offset");
        }
        var fill = reading is { Box.Found: true } found ? found.Fill * 100 : double.NaN;
        var due = settings.Flag("no_meter_enabled")
            ? Stopwatch.GetElapsedTime(_shotStart).TotalMilliseconds >= settings.Number("no_meter_timing")
            : fill >= threshold;
        if (!due)
            return;

        _shotCompleted = true;
        var meter = settings.Text("meter_type");
        var tempo = settings.Number(settings.Humanized ? "humanized_rhythm_tempo" : "rhythm_tempo");
        switch (kind)
        {
            case ShotKind.Square:
            case ShotKind.Stick:
                _rhythm.CompleteRegular(meter, kind == ShotKind.Stick, pad.RX, pad.RY);
                break;
            case ShotKind.StickRhythm:
                _rhythm.CompleteStickRhythm(pad, meter, tempo);
                break;
            case ShotKind.ButtonRhythm:
                _rhythm.CompleteButtonRhythm(meter, tempo);
                break;
        }
        if (settings.Flag("shooting_debug"))
            _log($"[Shot] {kind}: fill {(double.IsNaN(fill) ? "-" : fill.ToString("0"))}%, threshold {threshold:0}%");
    }

    private ShotKind CurrentShot(LoopSettings settings, in ControllerState pad)
    {
        var snapshot = settings.Snapshot;
        if (snapshot.Killswitch)
            return ShotKind.None;
        var stickPulled = !_quickStop.ConsumingStick && (MathF.Abs(pad.RX) > StickShotThreshold || MathF.Abs(pad.RY) > StickShotThreshold);
        var stickRhythm = snapshot.RhythmButton.Equals("Stick", StringComparison.OrdinalIgnoreCase);
        if (snapshot.RhythmShooting)
        {
            // A quick stop's rhythm shot holds the pull-down like the button hold does.
            if (_quickStop.RhythmActive)
                return ShotKind.ButtonRhythm;
            if (stickRhythm ? stickPulled : pad.IsPressed(ControllerNames.Button(snapshot.RhythmButton)))
                return stickRhythm ? ShotKind.StickRhythm : ShotKind.ButtonRhythm;
        }
        if (pad.IsPressed(PadButton.Square) || _quickStop.ShootingActive)
            return ShotKind.Square;
        return stickPulled ? ShotKind.Stick : ShotKind.None;
    }

    private void RunController()
    {
        var period = Stopwatch.Frequency / 500;
        var next = Stopwatch.GetTimestamp();
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                Step(Interlocked.Exchange(ref _pendingReading, null)?.Reading);
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _log("Runtime error: " + ex.Message);
                _stop.Token.WaitHandle.WaitOne(100);
            }
            next += period;
            var wait = (next - Stopwatch.GetTimestamp()) * 1000 / Stopwatch.Frequency;
            if (wait > 0)
                _stop.Token.WaitHandle.WaitOne((int)wait);
            else
                next = Stopwatch.GetTimestamp();
        }
    }

    private void RunCapture()
    {
        var windowStart = Stopwatch.GetTimestamp();
        var windowFrames = 0;
        var failing = false;
        var meterFailing = false;
        while (!_stop.IsCancellationRequested)
        {
            Mat? frame;
            try
            {
                frame = _capture!.Read(_stop.Token);
                failing = false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                if (!failing)
                    _log("Capture failed: " + ex.Message);
                failing = true;
                _lastError = ex.Message;
                _stop.Token.WaitHandle.WaitOne(250);
                continue;
            }
            if (frame is null || frame.Empty())
            {
                frame?.Dispose();
                _stop.Token.WaitHandle.WaitOne(5);
                continue;
            }

            try
            {
                Process(frame);
                meterFailing = false;
            }
            catch (Exception ex)
            {
                frame.Dispose();
                if (!meterFailing)
                    _log("Meter reading failed: " + ex.Message);
                meterFailing = true;
                _lastError = ex.Message;
            }
        }

        void Process(Mat frame)
        {
            var settings = _settings;
            var reading = MeterDetector.Read(frame, settings.Text("meter_color"), settings.Text("cc_profile"), settings.Text("meter_type"), settings.Text("meter_position"));
            Interlocked.Increment(ref _framesCaptured);
            if (reading.Box.Found)
                Interlocked.Increment(ref _framesDetected);
            Volatile.Write(ref _pendingReading, new MeterReadingBox(reading));
            windowFrames++;
            var elapsed = Stopwatch.GetElapsedTime(windowStart).TotalSeconds;
            if (elapsed >= 1)
            {
                Volatile.Write(ref _captureFps, windowFrames / elapsed);
                windowStart = Stopwatch.GetTimestamp();
                windowFrames = 0;
            }

            var submitted = Preview is not null && (settings.Text("preview_mode") != "none" || _rawClip)
                && Preview.TrySubmitOwned(frame, reading.Box, settings.Text("meter_type"), settings.Text("meter_position"), Volatile.Read(ref _captureFps), 1920);
            if (!submitted)
                frame.Dispose();
        }
    }

    /// <summary>
    /// Stops both threads, lets go of every override and leaves the output at neutral.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        foreach (var thread in _threads)
            thread.Join(2000);
        _quickStop.Cancel();
        _rhythm.Cancel();
        foreach (var disposable in new IDisposable?[] { _output, _pad, _capture, Preview })
        {
            try
            {
                disposable?.Dispose();
            }
            catch (Exception ex)
            {
                _log("Stop: " + ex.Message);
            }
        }
    }

    private sealed record MeterReadingBox(MeterReading Reading);
}

internal enum ShotKind
{
    None,
    Square,
    Stick,
    StickRhythm,
    ButtonRhythm
}

/// <summary>
/// The settings as the loop reads them: an immutable copy of the flat settings, so both threads
/// read it without locks. A key that is missing reads as its catalogue default.
/// </summary>
internal sealed class LoopSettings
{
    private readonly JsonElement _root;

    public LoopSettings(JsonObject flat)
    {
        using var document = JsonDocument.Parse(flat.ToJsonString());
        _root = document.RootElement.Clone();
        Snapshot = new RuntimeSettingsSnapshot
        {
            QuickStopEnabled = Flag("quick_stop_enabled"),
            QuickStopButton = Text("quick_stop_button"),
            QuickStopMethod = Text("quick_stop_method"),
            QuickStopDelayMs = (int)Math.Round(Number("quick_stop_delay_ms")),
            RhythmShooting = Flag("rhythm_shooting"),
            RhythmButton = Text("rhythm_button"),
            Killswitch = Flag("killswitch"),
            ControllerBehaviorMode = Text("controller_behavior_mode")
        };
    }

    public RuntimeSettingsSnapshot Snapshot { get; }
    public bool Humanized => !Snapshot.ControllerBehaviorMode.Equals("legacy", StringComparison.OrdinalIgnoreCase);

    public string TimingKey(ShotKind kind) => (kind, Humanized) switch
    {
        (ShotKind.StickRhythm or ShotKind.ButtonRhythm, true) => "humanized_rhythm_timing",
        (ShotKind.StickRhythm or ShotKind.ButtonRhythm, false) => "rhythm_push",
        (ShotKind.Stick, true) => "humanized_stick_timing",
        (_, true) => "humanized_square_timing",
        _ => "timing_offset"
    };

    public string Text(string key) => Value(key) is { } v ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : v.ToString() : string.Empty;

    public double Number(string key)
    {
        if (Value(key) is not { } v)
            return 0;
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble()
            : double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    public bool Flag(string key) => Value(key) is { } v && (v.ValueKind == JsonValueKind.True
        || (v.ValueKind == JsonValueKind.String && v.GetString()?.Trim().ToLowerInvariant() is "1" or "true" or "yes" or "on")
        || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0));

    private JsonElement? Value(string key)
    {
        if (_root.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null)
            return value;
        var definition = SettingCatalog.All.FirstOrDefault(d => d.Key == key);
        return definition?.Default is { } fallback ? JsonSerializer.SerializeToElement(fallback) : null;
    }
}
