/*
 * Runs NativeRuntimeApi and the classes beneath it against a fresh temporary data folder, passed
 * as both constructor arguments and deleted in Dispose. The settings tests show per-build values:
 * timing_offset follows build_number while setup_mode is shared, and both the values and the
 * active build survive a new instance on the same folder. The loop tests call RuntimeLoop.Step
 * directly with FakePad's fixed state and read what StandInOutput received. The syncer tests feed
 * packets through WinDivertWire.Put and read the outbound packets back, stamped in Stopwatch
 * ticks, from WinDivertWire.Sent.
 */
using System.Text.Json;
using DilemmaDesktop.NativeRuntime;
using DilemmaDesktop.NativeRuntime.Controller;
using DilemmaDesktop.NativeRuntime.Detection;
using DilemmaDesktop.NativeRuntime.Runtime;
using DilemmaDesktop.NativeRuntime.Settings;
using DilemmaDesktop.NativeRuntime.Syncer;
using Xunit;

namespace Dilemma.Tests;

public sealed class RuntimeApiTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "dilemma-runtime-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_data))
            Directory.Delete(_data, true);
    }

    private static async Task<JsonElement> Settings(NativeRuntimeApi api)
    {
        using var document = await api.GetSettingsAsync();
        // Clone copies the root so it stays usable after the JsonDocument is disposed.
        return document.RootElement.Clone();
    }

    [Fact]
    public async Task Saved_patch_is_read_back_for_its_build_and_after_a_restart()
    {
        // The first patch has no build_number; the reads after the restart show that it landed on
        // build 1.
        using (var api = new NativeRuntimeApi(_data, _data))
        {
            (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["timing_offset"] = 80, ["setup_mode"] = "titan2", ["syncer_mode"] = "both" })).Dispose();
            (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["build_number"] = 2 })).Dispose();

            // Build 2 has no saved timing_offset and reads 90, while the setup_mode saved under
            // build 1 still reads titan2; syncer_mode reads marc, not the saved both.
            var second = await Settings(api);
            Assert.Equal(2, second.GetProperty("build_number").GetInt32());
            Assert.Equal(90, second.GetProperty("timing_offset").GetInt32());
            Assert.Equal("titan2", second.GetProperty("setup_mode").GetString());
            Assert.Equal("marc", second.GetProperty("syncer_mode").GetString());
            (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["build_number"] = 1 })).Dispose();
        }

        // A new instance on the same folder reads the patch and the active build back from disk.
        using var reopened = new NativeRuntimeApi(_data, _data);
        var first = await Settings(reopened);
        Assert.Equal(80, first.GetProperty("timing_offset").GetInt32());
        using var builds = await reopened.GetBuildsAsync();
        Assert.Equal(1, builds.RootElement.GetProperty("active").GetInt32());
    }

    [Fact]
    public async Task Reset_restores_only_that_scope_of_that_build()
    {
        using var api = new NativeRuntimeApi(_data, _data);
        (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["build_number"] = 2, ["timing_offset"] = 70 })).Dispose();
        (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["build_number"] = 1, ["timing_offset"] = 80, ["meter_color"] = "Green" })).Dispose();

        (await api.ResetSettingsAsync("timing", 1)).Dispose();

        // Resetting the timing scope of build 1 puts timing_offset back to 90 but keeps
        // meter_color, and build 2's value of 70 is untouched.
        var first = await Settings(api);
        Assert.Equal(90, first.GetProperty("timing_offset").GetInt32());
        Assert.Equal("Green", first.GetProperty("meter_color").GetString());
        (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["build_number"] = 2 })).Dispose();
        Assert.Equal(70, (await Settings(api)).GetProperty("timing_offset").GetInt32());
        // An unknown scope name is refused rather than ignored.
        await Assert.ThrowsAsync<ArgumentException>(() => api.ResetSettingsAsync("everything", 1));
    }

    [Fact]
    public void Loop_step_applies_a_quick_stop_and_sends_the_composed_state()
    {
        var store = new RuntimeSettingsStore(_data);
        var settings = new LoopSettings(store.Save(new Dictionary<string, object?>
        {
            ["controller_behavior_mode"] = "legacy",
            ["quick_stop_enabled"] = true,
            ["quick_stop_button"] = "L1"
        }));
        // The pad holds L1, the quick-stop button set above, with its first axis at 1.
        var pad = new FakePad { State = new ControllerState(PadButton.L1, 1f, 0f, 0f, 0f, 0f, 0f) };
        var output = new StandInOutput("Virtual Controller");
        using var loop = new RuntimeLoop(pad, output, null, null, settings, _ => { });

        loop.Step(null);

        // One Step sends exactly one state.
        Assert.Equal(1, output.Sent);
        // The pulse flicks the right stick up, the activation button is kept from the game and the
        // left stick still moves.
        Assert.Equal(new ControllerState(PadButton.None, 1f, 0f, 0f, 1f, 0f, 0f), output.LastState);
        // States.Output keeps the state that was just sent.
        Assert.Equal(output.LastState, loop.States.Output);
    }

    [Fact]
    public void Meter_fill_past_the_timing_threshold_releases_the_shot()
    {
        // Flat() on an empty store gives the settings as they are with nothing saved.
        var settings = new LoopSettings(new RuntimeSettingsStore(_data).Flat());
        var pad = new FakePad { State = new ControllerState(PadButton.Square, 0f, 0f, 0f, 0f, 0f, 0f) };
        var output = new StandInOutput("Virtual Controller");
        using var loop = new RuntimeLoop(pad, output, null, null, settings, _ => { });
        var meter = new DetectionBox(true, 10, 10, 8, 80);
        // The bar stands upright: 2 px at the start of a meter 20 px thick is a small fill.
        var start = new DetectionBox(true, 10, 198, 20, 2);

        loop.Step(new MeterReading(start, MeterDetector.Fill(start, "straight")));
        Assert.True(output.LastState.IsPressed(PadButton.Square));

        // With these settings, a fill of 0.5 keeps Square held and a fill of 0.95 lets it go.
        loop.Step(new MeterReading(meter, 0.5));
        Assert.True(output.LastState.IsPressed(PadButton.Square));

        loop.Step(new MeterReading(meter, 0.95));
        Assert.False(output.LastState.IsPressed(PadButton.Square));
        // Only the output is released; the physical pad still holds Square.
        Assert.True(loop.States.Physical.IsPressed(PadButton.Square));
    }

    /// <summary>
    /// A UDP packet between this PC (192.0.2.10) and the game (203.0.113.7).
    /// </summary>
    private static byte[] GamePacket(bool outbound, int length = 60)
    {
        var packet = new byte[length];
        // 0x45 is an IPv4 header of version 4 and five 32-bit words; bytes 12 and 16 start the
        // source and destination addresses.
        packet[0] = 0x45;
        byte[] game = [203, 0, 113, 7], local = [192, 0, 2, 10];
        (outbound ? local : game).CopyTo(packet, 12);
        (outbound ? game : local).CopyTo(packet, 16);
        return packet;
    }

    private static async Task<JsonElement> SyncerStatus(NativeRuntimeApi api)
    {
        using var document = await api.GetSyncerStatusAsync();
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Sent is read through the type rather than an instance, so the start stamp keeps packets from
    /// earlier tests out.
    /// </summary>
    private static List<WinDivertSentPacket> SentOutboundSince(long start)
        => WinDivertWire.Sent.Where(p => p.Address.Outbound && p.Timestamp >= start).ToList();

    /// <summary>
    /// Converts a tick span to milliseconds: at a frequency of 10,000,000, a span of 200,000 ticks
    /// is 20 ms.
    /// </summary>
    private static double Ms(long from, long to) => (to - from) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

    [Fact]
    public async Task Dynamic_syncer_detects_a_desync_and_spaces_outbound_packets_by_the_minimum_gap()
    {
        using var api = new NativeRuntimeApi(_data, _data);
        (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["syncer_legacy_min_gap_ms"] = 20 })).Dispose();
        // Stamped before the syncer starts, so every outbound packet it sends is counted.
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        (await api.SyncerStartAsync("legacy")).Dispose();

        // The game sends every 16 ms and this PC every 8 ms: Out Δ is -8 ms, inside 3..12.
        for (var i = 0; i < 10; i++)
        {
            // Each round is one inbound and two outbound packets, so ten rounds give the 20
            // outbound packets waited for below.
            WinDivertWire.Put(GamePacket(outbound: false), false);
            WinDivertWire.Put(GamePacket(outbound: true), true);
            Thread.Sleep(8);
            WinDivertWire.Put(GamePacket(outbound: true), true);
            Thread.Sleep(8);
        }
        var status = await SyncerStatus(api);
        Assert.True(status.GetProperty("game").GetProperty("active").GetBoolean());
        Assert.Equal("203.0.113.7", status.GetProperty("game").GetProperty("ip").GetString());
        Assert.Equal(1, status.GetProperty("game").GetProperty("players").GetInt32());
        var legacy = status.GetProperty("legacy");
        Assert.True(legacy.GetProperty("desync").GetBoolean());
        Assert.True(legacy.GetProperty("shaping").GetBoolean());
        Assert.InRange(legacy.GetProperty("out_delta_ms").GetDouble(), -12, -3);

        // At 20 ms apart, the queued packets take longer to leave than the 160 ms they took to
        // arrive, so the wait is bounded at three seconds.
        var deadline = DateTime.UtcNow.AddSeconds(3);
        while (SentOutboundSince(start).Count < 20 && DateTime.UtcNow < deadline)
            Thread.Sleep(20);
        var sent = SentOutboundSince(start);
        Assert.Equal(20, sent.Count);
        // Once shaping holds the queue, each packet leaves at least 20 ms after the one before.
        for (var i = sent.Count - 10; i < sent.Count; i++)
            Assert.True(Ms(sent[i - 1].Timestamp, sent[i].Timestamp) >= 20);

        using var stopped = await api.SyncerStopAsync();
        Assert.False(stopped.RootElement.GetProperty("running").GetBoolean());
    }

    [Fact]
    public async Task Auto_delay_syncer_locks_and_holds_outbound_packets_for_the_effective_delay()
    {
        using var api = new NativeRuntimeApi(_data, _data);
        (await api.SaveSettingsAsync(new Dictionary<string, object?>
        {
            ["syncer_use_advanced_options"] = true,
            ["syncer_marc_tick_ms"] = 20,
            ["syncer_marc_delay_ms"] = 15,
            ["syncer_marc_auto"] = false
        })).Dispose();
        (await api.SyncerStartAsync("marc")).Dispose();

        // 25 inbound packets 20 ms apart, matching the 20 ms tick set above, take about half a
        // second, after which the status shows locked.
        for (var i = 0; i < 25; i++)
        {
            WinDivertWire.Put(GamePacket(outbound: false), false);
            Thread.Sleep(20);
        }
        var marc = (await SyncerStatus(api)).GetProperty("marc");
        Assert.True(marc.GetProperty("locked").GetBoolean());
        // With auto off, the effective delay is the 15 ms set by hand.
        Assert.Equal(15, marc.GetProperty("effective_delay_ms").GetDouble());

        // Stamped before the three puts, so both outbound packets count and the held packet's
        // delay is measured from here.
        var put = System.Diagnostics.Stopwatch.GetTimestamp();
        WinDivertWire.Put(GamePacket(outbound: false), false);
        WinDivertWire.Put(GamePacket(outbound: true), true);
        // Longer than the Discard Limit of 1200 bytes: not held.
        WinDivertWire.Put(GamePacket(outbound: true, length: 1300), true);
        var deadline = DateTime.UtcNow.AddSeconds(2);
        while (SentOutboundSince(put).Count < 2 && DateTime.UtcNow < deadline)
            Thread.Sleep(5);
        var sent = SentOutboundSince(put);
        // The 1300-byte packet leaves first although it was put second, because the 60-byte one is
        // held.
        Assert.Equal([1300, 60], sent.Select(p => p.Packet.Length));
        // The held packet leaves no sooner than the 15 ms delay; the 200 ms upper bound allows for
        // scheduling.
        Assert.InRange(Ms(put, sent[1].Timestamp), 15, 200);

        using var stopped = await api.SyncerStopAsync();
        Assert.False(stopped.RootElement.GetProperty("running").GetBoolean());
        // The stop response still carries the marc figures, with avg_ms above zero.
        Assert.True(stopped.RootElement.GetProperty("marc").GetProperty("avg_ms").GetDouble() > 0);
    }

    [Fact]
    public async Task Launch_fails_with_a_message_for_an_unknown_mode_or_no_controller()
    {
        using var api = new NativeRuntimeApi(_data, _data);
        (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["setup_mode"] = "hovercraft" })).Dispose();
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => api.LaunchAsync());
        Assert.Contains("hovercraft", unknown.Message);

        (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["setup_mode"] = "virtual_controller" })).Dispose();
        var noPad = await Assert.ThrowsAsync<InvalidOperationException>(() => api.LaunchAsync());
        Assert.Contains("No physical controller", noPad.Message);

        // A failed launch leaves the runtime stopped.
        using var status = await api.GetStatusAsync();
        Assert.False(status.RootElement.GetProperty("running").GetBoolean());
    }

    /// <summary>
    /// Always connected and not an Xbox pad; Read returns whatever State was last set.
    /// </summary>
    private sealed class FakePad : IPhysicalController
    {
        public ControllerState State { get; set; }
        public string Name => "Test pad";
        public bool IsXbox => false;
        public bool IsConnected => true;
        public ControllerState Read() => State;
        public void Dispose() { }
    }
}
