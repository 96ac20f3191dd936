using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using DilemmaDesktop.NativeRuntime.Settings;

namespace DilemmaDesktop.NativeRuntime.Syncer;

/// <summary>
/// Diverts the game's UDP traffic through the packet driver and passes every packet back on, at
/// once or when its hold is due. Dynamic (legacy) compares the outbound and inbound packet rates
/// and, on a desync, spaces outbound packets by the minimum gap for the shaping time. Auto Delay
/// (marc) locks onto the server tick and holds each outbound packet until the effective delay after
/// the latest inbound packet. Running averages move a tenth of the way to each new gap.
/// </summary>
internal sealed class SyncerWorker : IDisposable
{
    private const string Filter = "udp and !loopback";
    private const double Smoothing = 0.1;
    private const int LockGaps = 20;
    private static readonly double GameTimeoutSeconds = 2.0;
    private readonly SyncerSettingsStore _settingsStore;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly Queue<Held> _held = new();
    private readonly Dictionary<string, long> _heard = new();
    private IReadOnlyDictionary<string, object> _settings = SyncerSettingsStore.Defaults;
    private WinDivertHandle? _handle;
    private Thread? _thread;
    private Thread? _sender;
    private string _mode = "legacy";
    private string? _error;
    private long _lastPacket;
    private long _lastInbound;
    private long _lastOutbound;
    private long _lastOutboundSent;
    private long _shapeUntil;
    private int _gaps;
    private double? _avgInMs;
    private double? _avgOutMs;
    private double? _intervalMs;
    private double? _jitterMs;
    private double? _avgHoldMs;
    private string? _gameIp;

    public SyncerWorker(SyncerSettingsStore settingsStore, Action<string> log)
    {
        _settingsStore = settingsStore;
        _log = log;
    }

    /// <summary>
    /// Restarts when already running, so a new mode and the saved settings take effect.
    /// </summary>
    public void Start(string mode)
    {
        Stop();
        lock (_gate)
        {
            _settings = _settingsStore.Snapshot();
            // With no mode given, the saved one runs.
            mode = string.IsNullOrWhiteSpace(mode) ? Convert.ToString(_settings["syncer_mode"]) ?? string.Empty : mode;
            _mode = mode.Trim().ToLowerInvariant() is "marc" or "both" or "v2" ? "marc" : "legacy";
            _error = null;
            _lastPacket = _lastInbound = _lastOutbound = _lastOutboundSent = _shapeUntil = 0;
            _gaps = 0;
            _avgInMs = _avgOutMs = _jitterMs = _avgHoldMs = null;
            _intervalMs = Number("syncer_marc_tick_ms");
            _gameIp = null;
            _heard.Clear();
            try
            {
                _handle = WinDivertHandle.Open(Filter, WinDivertLayer.Network, 0, WinDivertFlags.None);
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                _log("[SYNCER] start failed: " + ex.Message);
                throw;
            }
            var handle = _handle;
            _thread = new Thread(() => Run(handle)) { Name = "Dilemma Syncer", IsBackground = true };
            _sender = new Thread(() => SendHeld(handle)) { Name = "Dilemma Syncer Send", IsBackground = true };
            _thread.Start();
            _sender.Start();
        }
        _log($"[SYNCER] {_mode} started.");
    }

    /// <summary>
    /// Packets still held are sent before the handle closes.
    /// </summary>
    public void Stop()
    {
        Thread? thread;
        Thread? sender;
        WinDivertHandle handle;
        lock (_gate)
        {
            if (_handle is null)
                return;
            handle = _handle;
            _handle = null;
            thread = _thread;
            sender = _sender;
            _thread = _sender = null;
            Monitor.PulseAll(_gate);
        }
        thread?.Join(2000);
        sender?.Join(2000);
        lock (_gate)
        {
            while (_held.TryDequeue(out var held))
                Send(handle, held);
        }
        handle.Dispose();
        _log("[SYNCER] stopped.");
    }

    public JsonObject Status()
    {
        lock (_gate)
        {
            var running = _handle is not null;
            var now = Stopwatch.GetTimestamp();
            var gameActive = running && _lastPacket != 0 && Stopwatch.GetElapsedTime(_lastPacket, now).TotalSeconds < GameTimeoutSeconds;
            var locked = Locked();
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
                    ["players"] = gameActive ? _heard.Values.Count(heard => Stopwatch.GetElapsedTime(heard, now).TotalSeconds < GameTimeoutSeconds) : null,
                    ["avg_in_ms"] = _avgInMs
                },
                ["legacy"] = new JsonObject
                {
                    ["phase"] = running && _mode == "legacy" ? "watching" : "stopped",
                    ["desync"] = running && Desync(),
                    ["shaping"] = running && Shaping(now),
                    ["avg_out_ms"] = _avgOutMs,
                    ["out_delta_ms"] = _avgOutMs - _avgInMs
                },
                ["marc"] = new JsonObject
                {
                    ["phase"] = running && _mode == "marc" ? locked ? "locked" : "searching" : "stopped",
                    ["locked"] = running && locked,
                    ["interval_ms"] = _intervalMs,
                    ["jitter_ms"] = _jitterMs,
                    ["avg_ms"] = _avgHoldMs,
                    ["buffer_depth"] = _held.Count,
                    ["effective_delay_ms"] = running && _mode == "marc" ? EffectiveDelayMs() : null
                }
            };
        }
    }

    /// <summary>
    /// Inbound packets and packets that are not IPv4 go back on at once; outbound game packets
    /// may be held. The remote address is the source (offset 12 of the IPv4 header) of an inbound
    /// packet and the destination (offset 16) of an outbound one. Ends when the handle is closed.
    /// </summary>
    private void Run(WinDivertHandle handle)
    {
        var buffer = new byte[65535];
        while (true)
        {
            int length;
            WinDivertAddress address;
            try
            {
                length = handle.Receive(buffer, out address, TimeSpan.FromMilliseconds(250));
            }
            catch (Exception ex)
            {
                lock (_gate)
                    _error = ex.Message;
                _log("[SYNCER] receive failed: " + ex.Message);
                return;
            }
            Held? sendNow = null;
            lock (_gate)
            {
                if (_handle != handle)
                    return;
                if (length == 0)
                    continue;
                var packet = new Held(buffer.AsSpan(0, length).ToArray(), address, 0, false);
                if (length < 20 || buffer[0] >> 4 != 4)
                    sendNow = packet;
                else
                {
                    var remote = new IPAddress(buffer.AsSpan(address.Outbound ? 16 : 12, 4)).ToString();
                    sendNow = address.Outbound ? Outbound(packet, length) : Inbound(packet, remote);
                    _lastPacket = Stopwatch.GetTimestamp();
                    _gameIp = remote;
                }
            }
            if (sendNow is not null)
                Send(handle, sendNow);
        }
    }

    private Held Inbound(Held packet, string remote)
    {
        var now = Stopwatch.GetTimestamp();
        _heard[remote] = now;
        if (_lastInbound != 0)
        {
            var gapMs = Stopwatch.GetElapsedTime(_lastInbound, now).TotalMilliseconds;
            _avgInMs = Average(_avgInMs, gapMs);
            var interval = _intervalMs ?? gapMs;
            _jitterMs = Average(_jitterMs, Math.Abs(gapMs - interval));
            _intervalMs = Average(interval, gapMs);
            _gaps++;
        }
        _lastInbound = now;
        return packet;
    }

    /// <summary>
    /// The packet to send at once, or null when it is held.
    /// </summary>
    private Held? Outbound(Held packet, int length)
    {
        var now = Stopwatch.GetTimestamp();
        if (_lastOutbound != 0)
            _avgOutMs = Average(_avgOutMs, Stopwatch.GetElapsedTime(_lastOutbound, now).TotalMilliseconds);
        _lastOutbound = now;
        if (_mode == "legacy")
        {
            if (Desync() && !Shaping(now))
                _shapeUntil = now + (long)(Number("syncer_legacy_shape_seconds") * Stopwatch.Frequency);
            var shaping = Shaping(now);
            if (!shaping && _held.Count == 0)
                return packet;
            return Hold(packet with { Due = now, Spaced = shaping }, now);
        }
        if (!Locked() || !Toggle("syncer_marc_buffer_enabled")
            || (Toggle("syncer_marc_size_disc") && length > Number("syncer_marc_disc_limit")))
            return packet;
        var due = _lastInbound + (long)(EffectiveDelayMs() * Stopwatch.Frequency / 1000);
        _avgHoldMs = Average(_avgHoldMs, Math.Max(0, due - now) * 1000.0 / Stopwatch.Frequency);
        if (due <= now && _held.Count == 0)
            return packet;
        return Hold(packet with { Due = due }, now);
    }

    /// <summary>
    /// Held packets leave in order, so none is due before the one ahead of it.
    /// </summary>
    private Held? Hold(Held packet, long now)
    {
        var due = Math.Max(packet.Due, _held.Count > 0 ? _held.Last().Due : now);
        _held.Enqueue(packet with { Due = due });
        Monitor.PulseAll(_gate);
        return null;
    }

    /// <summary>
    /// Sends each held packet when it is due; a spaced one also waits out the minimum gap after the
    /// last outbound packet that was sent.
    /// </summary>
    private void SendHeld(WinDivertHandle handle)
    {
        while (true)
        {
            Held next;
            lock (_gate)
            {
                while (true)
                {
                    if (_handle != handle)
                        return;
                    if (_held.TryPeek(out var head))
                    {
                        var due = head.Spaced ? Math.Max(head.Due, _lastOutboundSent + (long)(Number("syncer_legacy_min_gap_ms") * Stopwatch.Frequency / 1000)) : head.Due;
                        var wait = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), due);
                        if (wait <= TimeSpan.Zero)
                            break;
                        Monitor.Wait(_gate, wait);
                    }
                    else
                        Monitor.Wait(_gate, 250);
                }
                next = _held.Dequeue();
            }
            Send(handle, next);
        }
    }

    private void Send(WinDivertHandle handle, Held packet)
    {
        try
        {
            handle.Send(packet.Packet, packet.Packet.Length, packet.Address);
        }
        catch (Exception ex)
        {
            lock (_gate)
                _error = ex.Message;
            _log("[SYNCER] send failed: " + ex.Message);
        }
        if (packet.Address.Outbound)
        {
            lock (_gate)
                _lastOutboundSent = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// A gap between outbound and inbound above the ceiling is a pause, not a desync.
    /// </summary>
    private bool Desync()
    {
        if (_avgOutMs - _avgInMs is not { } delta)
            return false;
        var size = Math.Abs(delta);
        return size >= Number("syncer_legacy_threshold") && size <= Number("syncer_legacy_ceiling");
    }

    private bool Shaping(long now) => _mode == "legacy" && now < _shapeUntil;

    private bool Locked() => _gaps >= LockGaps && _jitterMs < _intervalMs / 4;

    /// <summary>
    /// Auto adds the measured jitter to the delay, kept just below one interval.
    /// </summary>
    private double EffectiveDelayMs()
    {
        if (!Toggle("syncer_marc_delay_enabled"))
            return 0;
        var delay = Number("syncer_marc_delay_ms");
        if (!Toggle("syncer_marc_auto"))
            return delay;
        return Math.Min(delay + (_jitterMs ?? 0), Math.BitDecrement(_intervalMs ?? double.MaxValue));
    }

    private static double Average(double? average, double value) => average is { } a ? a + (value - a) * Smoothing : value;

    /// <summary>
    /// With Advanced Options off, every value but the minimum gap is its default, as the window
    /// shows.
    /// </summary>
    private object Setting(string key)
        => Equals(_settings["syncer_use_advanced_options"], true) || key == "syncer_legacy_min_gap_ms" ? _settings[key] : SyncerSettingsStore.Defaults[key];

    private double Number(string key) => Convert.ToDouble(Setting(key), System.Globalization.CultureInfo.InvariantCulture);

    private bool Toggle(string key) => Equals(Setting(key), true);

    public void Dispose() => Stop();

    private sealed record Held(byte[] Packet, WinDivertAddress Address, long Due, bool Spaced);
}
