using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using DilemmaDesktop.Models;
using DilemmaDesktop.NativeRuntime.Capture;
using DilemmaDesktop.NativeRuntime.Controller;
using DilemmaDesktop.NativeRuntime.Input;
using DilemmaDesktop.NativeRuntime.Preview;
using DilemmaDesktop.NativeRuntime.Runtime;
using DilemmaDesktop.NativeRuntime.Settings;
using DilemmaDesktop.NativeRuntime.Syncer;
using DilemmaDesktop.NativeRuntime.Win32;

namespace DilemmaDesktop.NativeRuntime;

/// <summary>
/// What the window drives: the per-build settings, the runtime loop, the syncer and the preview.
/// Results are JSON documents that the caller disposes.
/// </summary>
public sealed class NativeRuntimeApi : IDisposable
{
    private static readonly string[] OutputModes = ["virtual_controller", "titan2", "makcu_ps5", "makcu_xbox", "remote_play"];
    private static readonly JsonSerializerOptions StatusJson = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly object _gate = new();
    private readonly object _logGate = new();
    private readonly RuntimeSettingsStore _settings;
    private readonly SyncerWorker _syncer;
    private RuntimeLoop? _loop;
    private ControllerHiding? _hiding;
    private string _mode = string.Empty;
    private int _previewFps = 60;
    private bool _rawClip;

    /// <param name="projectRoot">install folder; null = AppContext.BaseDirectory</param>
    /// <param name="dataDirectory">per-user Dilemma folder (settings, runtime log); null = %AppData%\Dilemma</param>
    public NativeRuntimeApi(string? projectRoot = null, string? dataDirectory = null)
    {
        ProjectRoot = projectRoot ?? AppContext.BaseDirectory;
        dataDirectory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dilemma");
        _settings = new RuntimeSettingsStore(dataDirectory);
        RuntimeLogPath = Path.Combine(dataDirectory, "runtime.log");
        // Each session starts a fresh log; the window's tail starts over when the file shrinks.
        try
        {
            File.WriteAllText(RuntimeLogPath, string.Empty);
        }
        catch (IOException)
        {
        }
        _syncer = new SyncerWorker(_settings.Syncer, Log);
    }

    public string ProjectRoot { get; }
    /// <summary>The runtime log file that the window tails.</summary>
    public string RuntimeLogPath { get; }

    /// <summary>Flat object: the active build's settings plus global keys, with "build_number".</summary>
    public Task<JsonDocument> GetSettingsAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Document(_settings.Flat()));
    }

    /// <summary>{"active": n, "builds": [{"number": 1, "name": "Build 1"}, ...]}</summary>
    public Task<JsonDocument> GetBuildsAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var builds = new JsonArray();
        for (var number = 1; number <= RuntimeSettingsStore.BuildCount; number++)
            builds.Add(new JsonObject { ["number"] = number, ["name"] = $"Build {number}" });
        return Task.FromResult(Document(new JsonObject { ["active"] = _settings.ActiveBuild, ["builds"] = builds }));
    }

    /// <summary>
    /// A running loop takes the new settings at once; controller_hiding is switched live.
    /// </summary>
    public Task<JsonDocument> SaveSettingsAsync(IReadOnlyDictionary<string, object?> patch, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            var flat = _settings.Save(patch);
            if (_loop is not null)
            {
                _loop.Apply(new LoopSettings(flat));
                if (patch.ContainsKey("controller_hiding"))
                    SetHiding(IsOn(flat, "controller_hiding"));
            }
            return Task.FromResult(Document(flat));
        }
    }

    public Task<JsonDocument> ResetSettingsAsync(string scope, int? buildNumber)
    {
        lock (_gate)
        {
            var flat = _settings.Reset(scope, buildNumber);
            _loop?.Apply(new LoopSettings(flat));
            return Task.FromResult(Document(flat));
        }
    }

    /// <summary>
    /// Starts the loop for the saved setup_mode; throws with the reason when the mode is unknown or
    /// the controller or output cannot be opened. A capture source that fails only costs the meter
    /// and the preview.
    /// </summary>
    public Task<JsonDocument> LaunchAsync() => Task.Run(() =>
    {
        lock (_gate)
        {
            if (_loop is not null)
                return StatusDocument();
            var flat = _settings.Flat();
            var mode = Text(flat, "setup_mode", "virtual_controller").Trim().ToLowerInvariant();
            if (!OutputModes.Contains(mode))
                throw new InvalidOperationException($"Unknown output mode '{mode}'. Choose an output system first.");
            IPhysicalController? pad = null;
            IControllerOutput? output = null;
            try
            {
                pad = PhysicalControllerFactory.Open(mode == "remote_play" ? Text(flat, "remote_play_controller_name", string.Empty) : string.Empty, Log);
                output = mode switch
                {
                    "titan2" => new StandInOutput("Titan Two"),
                    "makcu_ps5" => new StandInOutput("MAKCU (PS5)"),
                    "makcu_xbox" => new StandInOutput("MAKCU (Xbox)"),
                    "remote_play" => new RemotePlayControllerPort((int)Number(flat, "remote_play_controller_port", 29743)),
                    _ => new StandInOutput("Virtual Controller")
                };
            }
            catch
            {
                pad?.Dispose();
                throw;
            }
            var capture = OpenCapture(flat);
            PreviewWorker? preview = null;
            try
            {
                preview = capture is null ? null : new PreviewWorker();
                preview?.SetMaxFps(_previewFps);
            }
            catch (Exception ex)
            {
                Log("Preview unavailable: " + ex.Message);
            }
            _loop = new RuntimeLoop(pad, output, capture, preview, new LoopSettings(flat), Log);
            _loop.SetRawClipEnabled(_rawClip);
            _mode = mode;
            if (IsOn(flat, "controller_hiding"))
                SetHiding(true);
            _loop.Start();
            Log($"Running: {pad.Name} -> {output.Name}.");
            return StatusDocument();
        }
    });

    public Task<JsonDocument> StopAsync() => Task.Run(() =>
    {
        lock (_gate)
        {
            if (_loop is not null)
            {
                _loop.Dispose();
                _loop = null;
                SetHiding(false);
                Log("Stopped.");
            }
            return StatusDocument();
        }
    });

    public Task<JsonDocument> GetStatusAsync()
    {
        lock (_gate)
            return Task.FromResult(StatusDocument());
    }

    public Task<JsonDocument> SyncerStartAsync(string mode) => Task.Run(() =>
    {
        _syncer.Start(mode);
        return Document(_syncer.Status());
    });

    public Task<JsonDocument> SyncerStopAsync() => Task.Run(() =>
    {
        _syncer.Stop();
        return Document(_syncer.Status());
    });

    public Task<JsonDocument> GetSyncerStatusAsync() => Task.FromResult(Document(_syncer.Status()));

    public Task<List<RemoteWindow>> GetWindowsAsync() => Task.Run(NativeMethods.VisibleWindows);

    public void SetPreviewRefreshRate(int fps)
    {
        lock (_gate)
        {
            _previewFps = fps;
            _loop?.Preview?.SetMaxFps(fps);
        }
    }

    public void SetRawClipEnabled(bool enabled)
    {
        lock (_gate)
        {
            _rawClip = enabled;
            _loop?.SetRawClipEnabled(enabled);
        }
    }

    /// <summary>Last physical and output states, and whether the physical pad is an Xbox pad, for ControllerVisualizerControl.SetState.</summary>
    public (ControllerState Physical, ControllerState Output, bool IsXbox) GetControllerStates()
        => _loop?.States ?? (ControllerState.Neutral, ControllerState.Neutral, false);

    public void Dispose()
    {
        StopAsync().Wait();
        _syncer.Dispose();
    }

    private JsonDocument StatusDocument()
    {
        var status = _loop?.Status(_mode) ?? new RuntimeStatus(false, Text(_settings.Flat(), "setup_mode", "virtual_controller"), string.Empty, 0, 0, 0, 0);
        return JsonSerializer.SerializeToDocument(status, StatusJson);
    }

    private ICaptureSource? OpenCapture(JsonObject flat)
    {
        try
        {
            return IsOn(flat, "use_window_capture")
                ? new WindowCaptureSource((long)Number(flat, "window_capture_hwnd", 0), Text(flat, "window_capture_title", "window"))
                : new CardCaptureSource((int)Number(flat, "capture_card_number", 0));
        }
        catch (Exception ex)
        {
            Log("Capture unavailable, running without the meter: " + ex.Message);
            return null;
        }
    }

    private void SetHiding(bool on)
    {
        if (on && _hiding is null)
            _hiding = ControllerHiding.Engage(Log);
        else if (!on && _hiding is not null)
        {
            _hiding.Dispose();
            _hiding = null;
            Log("Controller hiding off.");
        }
    }

    private void Log(string line)
    {
        lock (_logGate)
        {
            try
            {
                File.AppendAllText(RuntimeLogPath, line + Environment.NewLine);
            }
            catch (IOException)
            {
                // A log line is not worth stopping the runtime for.
            }
        }
    }

    private static JsonDocument Document(JsonNode node) => JsonDocument.Parse(node.ToJsonString());

    private static string Text(JsonObject flat, string key, string fallback)
        => flat[key] is JsonValue value ? value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString() : fallback;

    private static double Number(JsonObject flat, string key, double fallback)
        => double.TryParse(Text(flat, key, string.Empty), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : fallback;

    private static bool IsOn(JsonObject flat, string key) => Text(flat, key, "false").Trim().ToLowerInvariant() is "true" or "1" or "yes" or "on";
}
