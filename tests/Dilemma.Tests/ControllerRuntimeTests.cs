/*
 * Drives the quick-stop manager, the rhythm manager and the controller bridge together. Frame
 * ticks them in the runtime loop's order and returns the pad that the bridge composes over the
 * given physical state. Timing is real: tests sleep between frames, and RunUntilIdle ticks until
 * the rhythm manager goes inactive or a time cap passes. xUnit creates a new class instance for
 * each test, so the bridge, the managers and the log start fresh every time. The last test instead
 * saves and loads syncer settings in a temporary folder.
 */
using System.Diagnostics;
using System.Text.Json;
using DilemmaDesktop.NativeRuntime.Controller;
using DilemmaDesktop.NativeRuntime.Gameplay;
using DilemmaDesktop.NativeRuntime.Settings;
using Xunit;

namespace Dilemma.Tests;

/// <summary>
/// Drives the gameplay managers as the runtime loop does each frame: quick stop, rhythm button
/// hold, rhythm tick, then the bridge composes the output pad from the physical one.
/// </summary>
public sealed class ControllerRuntimeTests
{
    private readonly ControllerBridge _bridge = new();
    private readonly List<string> _log = new();
    private readonly QuickStopManager _quickStop;
    private readonly RhythmSequenceManager _rhythm;

    public ControllerRuntimeTests()
    {
        // The quick-stop manager logs through _log.Add, so tests can assert on its messages. The
        // rhythm manager is given the quick-stop manager as well as the bridge.
        _quickStop = new QuickStopManager(_bridge, _log.Add);
        _rhythm = new RhythmSequenceManager(_bridge, _quickStop);
    }

    /// <summary>
    /// Quick stop is on L1 with a right-stick flick and a 150 ms delay. The rhythm button, R1, is
    /// different, so quick stop is not refused.
    /// </summary>
    private static readonly RuntimeSettingsSnapshot QuickStopSettings = new()
    {
        QuickStopEnabled = true,
        QuickStopButton = "L1",
        QuickStopMethod = "right_stick_flick",
        QuickStopDelayMs = 150,
        RhythmButton = "R1",
        ControllerBehaviorMode = "legacy"
    };

    private static readonly RuntimeSettingsSnapshot RhythmSettings = new()
    {
        RhythmShooting = true,
        RhythmButton = "r1",
        ControllerBehaviorMode = "legacy"
    };

    /// <summary>
    /// The managers write their overrides into the bridge before Compose merges them over the
    /// physical pad. Calling Compose first would return the previous frame's decisions.
    /// </summary>
    private ControllerState Frame(RuntimeSettingsSnapshot settings, ControllerState physical)
    {
        _quickStop.Tick(settings, physical);
        _rhythm.UpdateButtonHold(settings, physical);
        _rhythm.Tick();
        return _bridge.Compose(physical);
    }

    /// <summary>
    /// Ticks until the rhythm manager goes idle (bounded), returning the outputs seen.
    /// </summary>
    private List<ControllerState> RunUntilIdle(RuntimeSettingsSnapshot settings, ControllerState physical, double maxSeconds = 2)
    {
        var seen = new List<ControllerState>();
        var watch = Stopwatch.StartNew();
        // The time cap keeps a sequence that never ends from hanging the test. The 2 ms sleeps let
        // the timed steps advance in real time.
        while (_rhythm.Active && watch.Elapsed.TotalSeconds < maxSeconds)
        {
            seen.Add(Frame(settings, physical));
            Thread.Sleep(2);
        }
        return seen;
    }

    [Fact]
    public void QuickStopWithStickFlickPulsesLocksMovementThenHoldsTheShotUntilReleased()
    {
        // L1 is held while the left stick is at (0.8, 0.5) and the right stick at (0.3, 0.2).
        var moving = new ControllerState(PadButton.L1, 0.8f, 0.5f, 0.3f, 0.2f, 0, 0);

        // On the first frame the right stick is forced to (0, 1), the left stick still passes
        // through, and L1 is reported as the blocked button.
        var pulse = Frame(QuickStopSettings, moving);
        Assert.Equal((0f, 1f), (pulse.RX, pulse.RY));
        Assert.Equal(0.8f, pulse.LX);
        Assert.Equal(PadButton.L1, _quickStop.CurrentBlockedButton);

        // About 40 ms later, movement is locked and all four stick axes read zero, but Square is
        // not pressed yet.
        Thread.Sleep(40);
        var neutral = Frame(QuickStopSettings, moving);
        Assert.True(_quickStop.MovementLocked);
        Assert.Equal((0f, 0f, 0f, 0f), (neutral.LX, neutral.LY, neutral.RX, neutral.RY));
        Assert.False(neutral.IsPressed(PadButton.Square));

        // After roughly 40 + 170 = 210 ms, past the 150 ms delay, Square is pressed and stays
        // pressed on the following frame.
        Thread.Sleep(170);
        var shot = Frame(QuickStopSettings, moving);
        Assert.True(shot.IsPressed(PadButton.Square) && _quickStop.ShootingActive);
        Assert.True(Frame(QuickStopSettings, moving).IsPressed(PadButton.Square));

        // The regular completion releases the shot. Square goes up, the lock ends, the physical
        // left stick (0.8, 0.5) passes through again, and a regular-shot line is logged.
        _rhythm.CompleteRegular("arrow", rightStickShot: false, 0, 0);
        var released = Frame(QuickStopSettings, moving);
        Assert.False(released.IsPressed(PadButton.Square));
        Assert.False(_quickStop.ShootingActive || _quickStop.MovementLocked);
        Assert.Equal((0.8f, 0.5f), (released.LX, released.LY));
        Assert.Contains(_log, line => line.Contains("regular shot"));
    }

    [Fact]
    public void QuickStopWithL2PulsesTheTriggerThenCentresAndShoots()
    {
        // With method "LT", L2 is pulsed to 1 instead of the right stick being flicked. During the
        // pulse RX keeps its physical 0.4.
        var settings = QuickStopSettings with { QuickStopMethod = "LT" };
        var moving = new ControllerState(PadButton.L1, 0, -0.9f, 0.4f, 0, 0, 0);

        var pulse = Frame(settings, moving);
        Assert.Equal(1f, pulse.L2);
        Assert.Equal(0.4f, pulse.RX);

        Thread.Sleep(40);
        var neutral = Frame(settings, moving);
        Assert.Equal((0f, 0f, 0f, 0f), (neutral.L2, neutral.LY, neutral.RX, neutral.RY));

        Thread.Sleep(170);
        Assert.True(Frame(settings, moving).IsPressed(PadButton.Square));
        Assert.True(Frame(settings, moving).IsPressed(PadButton.Square));

        // Letting go of the activation after the release is committed leaves everything free.
        _rhythm.CompleteRegular("straight", rightStickShot: false, 0, 0);
        Frame(settings, moving);
        // Once L1 is released and the rhythm manager is idle, the composed pad equals the physical
        // one exactly.
        var idle = new ControllerState(PadButton.None, 0, -0.9f, 0.4f, 0, 0, 0);
        RunUntilIdle(settings, idle);
        Assert.Equal(idle, Frame(settings, idle));
    }

    [Fact]
    public void QuickStopIsRefusedWhenItsButtonMatchesTheRhythmButton()
    {
        // Quick stop is set to R1 while the rhythm button is "r1", which match ignoring case. The
        // frame passes through untouched, nothing is blocked, and the refusal is logged exactly
        // once across two frames.
        var settings = QuickStopSettings with { QuickStopButton = "R1", RhythmButton = "r1" };
        var pressed = new ControllerState(PadButton.R1, 0.8f, 0, 0.3f, 0, 0, 0);

        Assert.Equal(pressed, Frame(settings, pressed));
        Frame(settings, pressed);
        Assert.Equal(PadButton.None, _quickStop.CurrentBlockedButton);
        Assert.Single(_log, line => line.Contains("cannot match"));
    }

    [Fact]
    public void HeldRhythmButtonDrivesTheRightStickAndNeedsTwoReleasedFramesAfterATap()
    {
        var held = new ControllerState(PadButton.R1, 0, 0, 0.5f, 0.5f, 0, 0);
        var free = held with { Buttons = PadButton.None };

        // Holding the rhythm button drives the right stick to (0, -0.99), and the bridge starts
        // ignoring the physical right stick.
        var flick = Frame(RhythmSettings, held);
        Assert.Equal((0f, -0.99f), (flick.RX, flick.RY));
        Assert.True(_bridge.IgnoreRightStick);

        // The first released frame centres the stick; the second hands it back to the physical one.
        var first = Frame(RhythmSettings, free);
        var second = Frame(RhythmSettings, free);
        Assert.Equal((0f, 0f), (first.RX, first.RY));
        Assert.Equal((0.5f, 0.5f), (second.RX, second.RY));
        Assert.False(_bridge.IgnoreRightStick);

        // R1 is pressed, a button rhythm completes with zero tempo, and it runs to idle while R1
        // stays held.
        Frame(RhythmSettings, held);
        _rhythm.CompleteButtonRhythm("straight", 0);
        RunUntilIdle(RhythmSettings, held);

        // Still held after the tap: no new flick. One released frame is not enough.
        Assert.Equal(0.5f, Frame(RhythmSettings, held).RY);
        Frame(RhythmSettings, free);
        Assert.Equal(0.5f, Frame(RhythmSettings, held).RY);
        // Each tap needs two released frames to re-arm the button. Trace: held gives 0.5; one free
        // frame then held still gives 0.5; two free frames then held gives the -0.99 flick.
        Frame(RhythmSettings, free);
        Frame(RhythmSettings, free);
        Assert.Equal(-0.99f, Frame(RhythmSettings, held).RY);
    }

    [Fact]
    public void ButtonRhythmCompletionFlicksEndsAndFreesTheRightStick()
    {
        var held = new ControllerState(PadButton.R1, 0, 0, 0.5f, 0.5f, 0, 0);
        Frame(RhythmSettings, held);
        // With a tempo of 0.05 s, the sequence must end within 0.45 s and include an opposite
        // flick to RY 0.99.
        const double tempo = 0.05;
        _rhythm.CompleteButtonRhythm("straight", tempo);

        var watch = Stopwatch.StartNew();
        var seen = RunUntilIdle(RhythmSettings, held);
        Assert.True(watch.Elapsed.TotalSeconds < tempo + 0.4, $"took {watch.Elapsed.TotalSeconds:0.000} s");
        Assert.Contains(seen, state => state.RY == 0.99f);
        // The last frame is the one in which the sequence ended.
        Assert.All(seen.SkipLast(1), state => Assert.NotEqual(0.5f, state.RY));

        Assert.False(_rhythm.Active);
        Assert.False(_bridge.IgnoreRightStick);
        // Once the sequence is idle, the physical right stick (0.5, 0.5) reaches the output again.
        Assert.Equal((0.5f, 0.5f), (_bridge.Compose(held).RX, _bridge.Compose(held).RY));
    }

    [Fact]
    public void WatchdogRecoversAButtonCompletionThatNeverEnds()
    {
        var held = new ControllerState(PadButton.R1, 0, 0, 0.5f, 0.5f, 0, 0);
        Frame(RhythmSettings, held);
        _rhythm.CompleteButtonRhythm("straight", 0);
        Frame(RhythmSettings, held);
        // A regular completion replaces the running rhythm sequence, so its end is never reported.
        _rhythm.CompleteRegular("straight", rightStickShot: false, 0, 0);

        // After 200 ms the manager is still active and RY is held at 0, so only the watchdog can
        // end this sequence.
        Thread.Sleep(200);
        Frame(RhythmSettings, held);
        Assert.True(_rhythm.Active);
        Assert.Equal(0f, _bridge.Compose(held).RY);

        var watch = Stopwatch.StartNew();
        RunUntilIdle(RhythmSettings, held);
        // The watchdog must free the stick within 0.6 s of this point.
        Assert.True(watch.Elapsed.TotalSeconds < 0.6);
        Assert.False(_rhythm.Active);
        Assert.False(_bridge.IgnoreRightStick);
        // The stick is free, and the still-held button must return to neutral before it flicks.
        Assert.Equal(0.5f, Frame(RhythmSettings, held).RY);
    }

    [Fact]
    public void BridgeArbitratesByPriorityThenNewestAndReleasesOwners()
    {
        var physical = new ControllerState(PadButton.Square, 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f);
        // Priority decides first: on left X, high (20) beats low (10), so LX is -0.5 even though
        // low wrote later. On right Y both owners have priority 10, so the newest, second at -0.7,
        // wins.
        _bridge.SetStick(StickSide.Left, StickAxis.X, -0.5f, "high", 20);
        _bridge.SetStick(StickSide.Left, StickAxis.X, 0.9f, "low", 10);
        _bridge.SetStick(StickSide.Right, StickAxis.Y, 0.7f, "first", 10);
        _bridge.SetStick(StickSide.Right, StickAxis.Y, -0.7f, "second", 10);
        // high's priority-20 release of Square overrides the physical press, and low adds Cross,
        // so the buttons are only Cross. The R2 request of 5 comes out clamped to 1.
        _bridge.SetButton(PadButton.Square, pressed: false, "high", 20);
        _bridge.SetButton(PadButton.Cross, pressed: true, "low", 10);
        _bridge.SetTrigger(TriggerSide.Right, 5f, "low", 10);

        var output = _bridge.Compose(physical);
        Assert.Equal((-0.5f, -0.7f, 1f), (output.LX, output.RY, output.R2));
        Assert.Equal(PadButton.Cross, output.Buttons);

        // Writing again as first makes it the newest at equal priority, so RY becomes 0.7.
        _bridge.SetStick(StickSide.Right, StickAxis.Y, 0.7f, "first", 10);
        Assert.Equal(0.7f, _bridge.Compose(physical).RY);

        // Releasing high removes its stick and button overrides. low's 0.9 now wins LX, and the
        // physical Square returns alongside Cross.
        _bridge.ReleaseOwner("high");
        output = _bridge.Compose(physical);
        Assert.Equal(0.9f, output.LX);
        Assert.Equal(PadButton.Square | PadButton.Cross, output.Buttons);

        // After low is released and ClearLegacyStick runs for the right side, the output matches
        // physical, including right Y that first and second had set.
        _bridge.ReleaseOwner("low");
        _bridge.ClearLegacyStick(StickSide.Right);
        Assert.Equal(physical, _bridge.Compose(physical));

        // Locks are kept per name. While b is still locked after a unlocks, the right stick reads
        // (0, 0); unlocking b restores the physical values.
        _bridge.LockRightStick("a");
        _bridge.LockRightStick("b");
        _bridge.UnlockRightStick("a");
        Assert.Equal((0f, 0f), (_bridge.Compose(physical).RX, _bridge.Compose(physical).RY));
        _bridge.UnlockRightStick("b");
        Assert.Equal(physical, _bridge.Compose(physical));
    }

    [Fact]
    public void SyncerSettingsKeepKnownKeysFoldBothAndCoerceByTheDefaultsType()
    {
        // A unique folder for each run keeps saved files from meeting earlier ones. The finally
        // block removes it.
        var dir = Path.Combine(Path.GetTempPath(), "dilemma-syncer-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Save returns the stored values. " Both " is trimmed and folded to marc, "1500"
            // becomes an int, and "oops" falls back to the default 12.0. "off" and "Yes" become
            // booleans, 7 becomes 7.0, and the unknown key is dropped.
            var saved = new SyncerSettingsStore(dir).Save(new Dictionary<string, object>
            {
                ["syncer_mode"] = " Both ",
                ["syncer_marc_disc_limit"] = "1500",
                ["syncer_legacy_ceiling"] = "oops",
                ["syncer_marc_auto"] = "off",
                ["syncer_use_advanced_options"] = "Yes",
                ["syncer_marc_delay_ms"] = 7,
                ["not_a_syncer_key"] = 1
            });
            Assert.Equal("marc", saved["syncer_mode"]);
            Assert.Equal(1500, saved["syncer_marc_disc_limit"]);
            Assert.Equal(12.0, saved["syncer_legacy_ceiling"]);
            Assert.Equal(false, saved["syncer_marc_auto"]);
            Assert.Equal(true, saved["syncer_use_advanced_options"]);
            Assert.Equal(7.0, saved["syncer_marc_delay_ms"]);
            Assert.False(saved.ContainsKey("not_a_syncer_key"));

            var path = Path.Combine(dir, "syncer_settings.json");
            using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
                Assert.False(doc.RootElement.TryGetProperty("not_a_syncer_key", out _));
            // The folder holds only syncer_settings.json after saving.
            Assert.Single(Directory.GetFiles(dir));

            var reloaded = new SyncerSettingsStore(dir).Snapshot();
            Assert.Equal(1500, reloaded["syncer_marc_disc_limit"]);
            Assert.Equal("marc", reloaded["syncer_mode"]);

            // Loading applies the same rules to a hand-written file: "both" folds to marc, 20.5 is
            // kept, and the extra key is dropped.
            File.WriteAllText(path, "{\"syncer_mode\": \"both\", \"extra\": 1, \"syncer_marc_tick_ms\": 20.5}");
            var fromFile = new SyncerSettingsStore(dir).Snapshot();
            Assert.Equal("marc", fromFile["syncer_mode"]);
            Assert.Equal(20.5, fromFile["syncer_marc_tick_ms"]);
            Assert.False(fromFile.ContainsKey("extra"));

            // An unparseable file gives every default, with mode "legacy". A later Save overwrites
            // it with JSON that parses without throwing.
            File.WriteAllText(path, "{ not json");
            var corrupt = new SyncerSettingsStore(dir);
            Assert.Equal(SyncerSettingsStore.Defaults.Count, corrupt.Snapshot().Count);
            Assert.Equal("legacy", corrupt.Snapshot()["syncer_mode"]);
            Assert.Equal(true, corrupt.Save(new Dictionary<string, object> { ["syncer_marc_auto"] = true })["syncer_marc_auto"]);
            using (JsonDocument.Parse(File.ReadAllText(path))) { }
        }
        finally
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
    }
}
