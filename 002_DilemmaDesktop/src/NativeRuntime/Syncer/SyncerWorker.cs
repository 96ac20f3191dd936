using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;

namespace DilemmaDesktop.NativeRuntime.Syncer;

/// <summary>
/// Watches the game's UDP traffic through the packet driver (sniffing, nothing is dropped) and
/// reports it in the status that the window's syncer panel reads. Only what was measured is
/// reported: with no game traffic the game is inactive and every figure is null.
/// </summary>
internal sealed class SyncerWorker : IDisposable
{
    private const string Filter = "udp and !loopback";
    private static readonly double GameTimeoutSeconds = 2.0;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private WinDivertHandle? _handle;
    private Thread? _thread;
    private string _mode = "legacy";
    private string? _error;
    private long _lastPacket;
    private double? _avgInMs;
    private string? _gameIp;

    public SyncerWorker(Action<string> log)
    {
        _log = log;
    }

    public bool Running
    {
        get { lock (_gate) return _handle is not null; }
    }

    /// <summary>
    /// Restarts when already running, so a new mode takes effect.
    /// </summary>
    public void Start(string mode)
    {
        Stop();
        lock (_gate)
        {
            _mode = (mode ?? string.Empty).Trim().ToLowerInvariant() is "marc" or "both" or "v2" ? "marc" : "legacy";
            _error = null;
            _lastPacket = 0;
            _avgInMs = null;
            _gameIp = null;
            try
            {
                _handle = WinDivertHandle.Open(Filter, WinDivertLayer.Network, 0, WinDivertFlags.Sniff | WinDivertFlags.ReceiveOnly);
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                _log("[SYNCER] start failed: " + ex.Message);
                throw;
            }
            var handle = _handle;
            _thread = new Thread(() => Run(handle)) { Name = "Dilemma Syncer", IsBackground = true };
            _thread.Start();
        }
        _log($"[SYNCER] {_mode} started.");
    }

    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            if (_handle is null)
                return;
            _handle.Dispose();
            _handle = null;
            thread = _thread;
            _thread = null;
        }
        thread?.Join(2000);
        _log("[SYNCER] stopped.");
    }

    public JsonObject Status()
    {
        lock (_gate)
        {
            var running = _handle is not null;
            var gameActive = running && _lastPacket != 0 && Stopwatch.GetElapsedTime(_lastPacket).TotalSeconds < GameTimeoutSeconds;
            return new JsonObject
            {
                ["running"] = running,
                ["mode"] = _mode,
                ["phase"] = _error is not null ? "error" : !running ? "stopped" : gameActive ? "active" : "waiting_for_game",
                ["error"] = _error,
                ["game"] = new JsonObject
                {
                    ["active"] = gameActive,
                    ["ip"] = gameActive ? _gameIp : null,
                    ["players"] = null,
                    ["avg_in_ms"] = gameActive ? _avgInMs : null
                },
                ["legacy"] = new JsonObject
                {
                    ["phase"] = running && _mode == "legacy" ? "watching" : "stopped",
                    ["desync"] = false,
                    ["shaping"] = false,
                    ["avg_out_ms"] = null,
                    ["out_delta_ms"] = null
                },
                ["marc"] = new JsonObject
                {
                    ["phase"] = running && _mode == "marc" ? "searching" : "stopped",
                    ["locked"] = false,
                    ["interval_ms"] = null,
                    ["jitter_ms"] = null,
                    ["avg_ms"] = null,
                    ["buffer_depth"] = 0,
                    ["effective_delay_ms"] = null
                }
            };
        }
    }

    /// <summary>
    /// Each IPv4 packet updates the arrival average and the remote address (offset 12 of the IPv4
    /// header). Ends when the handle is closed.
    /// </summary>
    private void Run(WinDivertHandle handle)
    {
        var buffer = new byte[65535];
        while (true)
        {
            int length;
            try
            {
                length = handle.Receive(buffer, TimeSpan.FromMilliseconds(250));
            }
            catch (Exception ex)
            {
                lock (_gate)
                    _error = ex.Message;
                _log("[SYNCER] receive failed: " + ex.Message);
                return;
            }
            lock (_gate)
            {
                if (_handle != handle)
                    return;
                if (length < 20 || buffer[0] >> 4 != 4)
                    continue;
                var now = Stopwatch.GetTimestamp();
                if (_lastPacket != 0)
                {
                    var gapMs = Stopwatch.GetElapsedTime(_lastPacket, now).TotalMilliseconds;
                    _avgInMs = _avgInMs is { } avg ? avg + (gapMs - avg) * 0.1 : gapMs;
                }
                _lastPacket = now;
                _gameIp = new IPAddress(buffer.AsSpan(12, 4)).ToString();
            }
        }
    }

    public void Dispose() => Stop();
}
