using System.Text.Json;
using DilemmaDesktop.NativeRuntime;
using DilemmaDesktop.NativeRuntime.Controller;
using DilemmaDesktop.NativeRuntime.Detection;
using DilemmaDesktop.NativeRuntime.Runtime;
using DilemmaDesktop.NativeRuntime.Settings;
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
        return document.RootElement.Clone();
    }

    [Fact]
    public async Task Saved_patch_is_read_back_for_its_build_and_after_a_restart()
    {
        using (var api = new NativeRuntimeApi(_data, _data))
        {
            (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["timing_offset"] = 80, ["setup_mode"] = "titan2", ["syncer_mode"] = "both" })).Dispose();
            (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["build_number"] = 2 })).Dispose();

            var second = await Settings(api);
            Assert.Equal(2, second.GetProperty("build_number").GetInt32());
            Assert.Equal(90, second.GetProperty("timing_offset").GetInt32());
            Assert.Equal("titan2", second.GetProperty("setup_mode").GetString());
            Assert.Equal("marc", second.GetProperty("syncer_mode").GetString());
            (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["build_number"] = 1 })).Dispose();
        }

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

        var first = await Settings(api);
        Assert.Equal(90, first.GetProperty("timing_offset").GetInt32());
        Assert.Equal("Green", first.GetProperty("meter_color").GetString());
        (await api.SaveSettingsAsync(new Dictionary<string, object?> { ["build_number"] = 2 })).Dispose();
        Assert.Equal(70, (await Settings(api)).GetProperty("timing_offset").GetInt32());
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
        var pad = new FakePad { State = new ControllerState(PadButton.L1, 1f, 0f, 0f, 0f, 0f, 0f) };
        var output = new StandInOutput("Virtual Controller");
        using var loop = new RuntimeLoop(pad, output, null, null, settings, _ => { });

        loop.Step(null);

        Assert.Equal(1, output.Sent);
        // The pulse flicks the right stick up, the activation button is kept from the game and the
        // left stick still moves.
        Assert.Equal(new ControllerState(PadButton.None, 1f, 0f, 0f, 1f, 0f, 0f), output.LastState);
        Assert.Equal(output.LastState, loop.States.Output);
    }

    [Fact]
    public void Meter_fill_past_the_timing_threshold_releases_the_shot()
    {
        var settings = new LoopSettings(new RuntimeSettingsStore(_data).Flat());
        var pad = new FakePad { State = new ControllerState(PadButton.Square, 0f, 0f, 0f, 0f, 0f, 0f) };
        var output = new StandInOutput("Virtual Controller");
        using var loop = new RuntimeLoop(pad, output, null, null, settings, _ => { });
        var meter = new DetectionBox(true, 10, 10, 8, 80);

        loop.Step(new MeterReading(meter, 0.5));
        Assert.True(output.LastState.IsPressed(PadButton.Square));

        loop.Step(new MeterReading(meter, 0.95));
        Assert.False(output.LastState.IsPressed(PadButton.Square));
        Assert.True(loop.States.Physical.IsPressed(PadButton.Square));
    }

    [Fact]
    public async Task Syncer_starts_reports_no_game_and_stops()
    {
        using var api = new NativeRuntimeApi(_data, _data);

        using (var started = await api.SyncerStartAsync("marc"))
        {
            var root = started.RootElement;
            Assert.True(root.GetProperty("running").GetBoolean());
            Assert.Equal("marc", root.GetProperty("mode").GetString());
            Assert.False(root.GetProperty("game").GetProperty("active").GetBoolean());
            Assert.False(root.GetProperty("marc").GetProperty("locked").GetBoolean());
        }
        using (var status = await api.GetSyncerStatusAsync())
            Assert.Equal("waiting_for_game", status.RootElement.GetProperty("phase").GetString());
        using var stopped = await api.SyncerStopAsync();
        Assert.False(stopped.RootElement.GetProperty("running").GetBoolean());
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

        using var status = await api.GetStatusAsync();
        Assert.False(status.RootElement.GetProperty("running").GetBoolean());
    }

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
