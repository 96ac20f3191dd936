/*
 * Turns shot-completion requests into post-release controller sequences and manages a held rhythm
 * button. The Complete methods only enqueue a request on a concurrent queue. Tick or
 * FlushPendingCompletions dequeues and applies each request, tells QuickStopManager the shot is
 * released, and hands timing to a PostReleaseSequencer whose completion callback unlocks the right
 * stick and ends the quick-stop sequence. UpdateButtonHold mirrors a configured rhythm button as a
 * right-stick pull and, after a button rhythm, waits for the button to return to neutral. A
 * watchdog armed for each button completion recovers the right stick if that callback does not
 * arrive in time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using DilemmaDesktop.NativeRuntime.Controller;
using DilemmaDesktop.NativeRuntime.Settings;

namespace DilemmaDesktop.NativeRuntime.Gameplay;

public sealed class RhythmSequenceManager
{
    private const string ButtonHoldOwner = "rhythm_button_hold";
    private const int ButtonHoldPriority = 120;
    private const string RhythmLockOwner = "rhythm_sequence";
    private readonly ControllerBridge _bridge;
    private readonly PostReleaseSequencer _postRelease;
    private readonly QuickStopManager _quickStop;

    /// <summary>
    /// True from BeginButtonCompletion until OnRhythmComplete, the watchdog or Cancel; while it is
    /// true, the button hold is suppressed.
    /// </summary>
    private bool _buttonCompletionActive;
    /// <summary>
    /// Set after a button rhythm or a watchdog recovery; the button must read released on two
    /// consecutive updates before another hold can start.
    /// </summary>
    private bool _buttonMustReturnNeutral;
    private int _buttonReleasedFrames;
    private bool _buttonHoldWasActive;
    /// <summary>
    /// Stopwatch timestamp after which a button completion is treated as stale; zero means no
    /// watchdog is armed.
    /// </summary>
    private long _buttonCompletionWatchdogDue;
    private readonly ConcurrentQueue<CompletionRequest> _pending = new();

    public RhythmSequenceManager(ControllerBridge bridge, QuickStopManager quickStop)
    {
        _bridge = bridge;
        _quickStop = quickStop;
        _postRelease = new PostReleaseSequencer(bridge, OnRhythmComplete);
    }

    /// <summary>
    /// Busy while any request is queued, the post-release sequencer is running, or a button
    /// completion is in progress.
    /// </summary>
    public bool Active => !_pending.IsEmpty || _postRelease.Active ||
                          Volatile.Read(ref _buttonCompletionActive);

    /// <summary>
    /// Applies queued requests in arrival order on the calling thread and reports whether any were
    /// applied.
    /// </summary>
    public bool FlushPendingCompletions()
    {
        var flushed = false;
        while (_pending.TryDequeue(out var request))
        {
            ApplyCompletion(request);
            flushed = true;
        }
        return flushed;
    }

    /// <summary>
    /// Pending completions are applied before the sequencer ticks, so a completion queued since the
    /// last call starts its post-release work in this same tick.
    /// </summary>
    public void Tick()
    {
        FlushPendingCompletions();
        _postRelease.Tick();
        // Never let a stuck held Y flick remain the right-stick source forever.
        if (_buttonCompletionActive &&
            _buttonCompletionWatchdogDue != 0 &&
            Stopwatch.GetTimestamp() >= _buttonCompletionWatchdogDue)
        {
            RecoverRightStickFromStaleSequence();
        }
    }

    public void UpdateButtonHold(RuntimeSettingsSnapshot settings, ControllerState input)
    {
        // The hold applies only to a named rhythm button. If the button is "Stick" in any case,
        // rhythm shooting is off, the killswitch is on, or the name maps to no button, any hold
        // and the neutral requirement are cleared.
        var enabled = settings.RhythmShooting &&
                      !settings.RhythmButton.Equals("Stick", StringComparison.OrdinalIgnoreCase);
        var button = enabled ? ControllerNames.Button(settings.RhythmButton) : PadButton.None;
        var pressed = button != PadButton.None && input.IsPressed(button);

        if (!enabled || button == PadButton.None || settings.Killswitch)
        {
            ClearButtonHold();
            _buttonMustReturnNeutral = false;
            _buttonReleasedFrames = 0;
            return;
        }

        // While a button completion runs, the hold owner is dropped on every update.
        if (_buttonCompletionActive)
        {
            _bridge.ReleaseOwner(ButtonHoldOwner);
            _buttonHoldWasActive = false;
            return;
        }

        if (_buttonMustReturnNeutral)
        {
            // The release-to-neutral acknowledges the just-finished tap. Do not
            // start another flick until the button is released again.
            _bridge.ReleaseOwner(ButtonHoldOwner);
            _buttonHoldWasActive = false;
            if (!pressed)
            {
                _buttonReleasedFrames++;
                // Example: released then released clears the requirement; released, pressed,
                // released leaves the count at 1.
                if (_buttonReleasedFrames >= 2)
                {
                    _buttonMustReturnNeutral = false;
                    _buttonReleasedFrames = 0;
                }
            }
            else
            {
                _buttonReleasedFrames = 0;
            }
            return;
        }

        // While the button is held, the right stick is pulled down (Y -0.99) at priority 120 and
        // the user's right stick is ignored.
        if (pressed)
        {
            _buttonReleasedFrames = 0;
            _buttonHoldWasActive = true;
            _bridge.IgnoreRightStick = true;
            _bridge.SetStick(StickSide.Right, StickAxis.X, 0.0f, ButtonHoldOwner, ButtonHoldPriority);
            _bridge.SetStick(
                StickSide.Right,
                StickAxis.Y,
                -0.99f,
                ButtonHoldOwner,
                ButtonHoldPriority);
        }
        else if (_buttonHoldWasActive)
        {
            // After release, neutral is written for two updates before the hold owner and
            // IgnoreRightStick are cleared.
            _buttonReleasedFrames++;
            _bridge.SetStick(StickSide.Right, StickAxis.X, 0.0f, ButtonHoldOwner, ButtonHoldPriority);
            _bridge.SetStick(StickSide.Right, StickAxis.Y, 0.0f, ButtonHoldOwner, ButtonHoldPriority);
            if (_buttonReleasedFrames >= 2)
                ClearButtonHold();
        }
    }

    /// <summary>
    /// Queued with a placeholder tempo and axis, which a Regular completion does not use.
    /// </summary>
    public void CompleteRegular(string meter, bool rightStickShot, float releaseRx, float releaseRy)
    {
        _pending.Enqueue(new CompletionRequest(CompletionKind.Regular, meter, 0, StickAxis.Y, 0, rightStickShot, releaseRx, releaseRy));
    }

    /// <summary>
    /// Picks the dominant right-stick axis, with Y on a tie, and replaces a near-zero value with
    /// 1.0. Example: RX 0.5, RY -0.7 gives Y with -0.7; RX 0.005, RY 0 gives X, and since 0.005 is
    /// below 0.01, 1.0 is sent.
    /// </summary>
    public void CompleteStickRhythm(ControllerState input, string meter, double rhythmTempo)
    {
        var axis = MathF.Abs(input.RY) >= MathF.Abs(input.RX) ? StickAxis.Y : StickAxis.X;
        var axisValue = axis == StickAxis.Y ? input.RY : input.RX;
        if (MathF.Abs(axisValue) < 0.01f)
            axisValue = 1.0f;
        _pending.Enqueue(new CompletionRequest(CompletionKind.StickRhythm, meter, rhythmTempo, axis, axisValue, true, input.RX, input.RY));
    }

    public void CompleteButtonRhythm(string meter, double rhythmTempo)
    {
        _pending.Enqueue(new CompletionRequest(CompletionKind.ButtonRhythm, meter, rhythmTempo, StickAxis.Y, 0));
    }

    /// <summary>
    /// Drops queued requests without applying them, then stops the sequencer and releases the hold,
    /// the "post_release" owner, the right-stick lock and IgnoreRightStick.
    /// </summary>
    public void Cancel()
    {
        while (_pending.TryDequeue(out _))
        {
        }
        _postRelease.Cancel(true);
        _buttonCompletionActive = false;
        _buttonCompletionWatchdogDue = 0;
        _buttonMustReturnNeutral = false;
        _buttonReleasedFrames = 0;
        ClearButtonHold();
        _bridge.ReleaseOwner("post_release");
        _bridge.UnlockRightStick(RhythmLockOwner);
        _bridge.IgnoreRightStick = false;
    }

    private void ApplyCompletion(CompletionRequest request)
    {
        switch (request.Kind)
        {
            case CompletionKind.Regular:
                // Meters starting with "arrow", trimmed and in any case, pass 0.02 and false to
                // the sequencer; all others pass 0.03 and true. The quick-stop shot is released
                // after the sequencer has been started.
                if (request.Meter.Trim().StartsWith("arrow", StringComparison.OrdinalIgnoreCase))
                    _postRelease.CompleteRegular(0.02, false, request.RightStickShot, request.ReleaseRx, request.ReleaseRy);
                else
                    _postRelease.CompleteRegular(0.03, true, request.RightStickShot, request.ReleaseRx, request.ReleaseRy);
                _quickStop.ReleaseShot();
                break;
            case CompletionKind.StickRhythm:
                // Here the rhythm pull is released before the sequencer is started, the reverse of
                // the Regular order.
                _quickStop.ReleaseRhythmShot();
                _postRelease.CompleteRhythm(request.Axis, request.AxisValue, MeterProfile(request.Meter), request.RhythmTempo, request.ReleaseRx, request.ReleaseRy);
                break;
            case CompletionKind.ButtonRhythm:
                BeginButtonCompletion(request.RhythmTempo);
                break;
        }
    }

    /// <summary>
    /// Locks the right stick under the rhythm owner before the sequencer starts. Example: a tempo
    /// of 0.2 arms the watchdog 0.76 s from now; a negative tempo counts as 0, giving 0.56 s.
    /// </summary>
    private void BeginButtonCompletion(double rhythmTempo)
    {
        _quickStop.ReleaseRhythmShot();
        _buttonCompletionActive = true;
        // A button rhythm is one tap. Require the configured button to
        // return to neutral before allowing another flick.
        _buttonMustReturnNeutral = true;
        _buttonReleasedFrames = 0;
        _bridge.ReleaseOwner(ButtonHoldOwner);
        _buttonHoldWasActive = false;
        _bridge.LockRightStick(RhythmLockOwner);
        var totalDelaySeconds = Math.Max(0, rhythmTempo) + 0.56;
        _buttonCompletionWatchdogDue = Stopwatch.GetTimestamp() +
            (long)(totalDelaySeconds * Stopwatch.Frequency);
        _postRelease.CompleteButtonRhythm(rhythmTempo);
    }

    /// <summary>
    /// Completion callback given to the PostReleaseSequencer: ends the quick-stop sequence, disarms
    /// the watchdog and returns the right stick to the user.
    /// </summary>
    private void OnRhythmComplete()
    {
        _quickStop.CompleteRhythmSequence();
        _buttonCompletionActive = false;
        _buttonCompletionWatchdogDue = 0;
        _bridge.UnlockRightStick(RhythmLockOwner);
        _bridge.IgnoreRightStick = false;
    }

    /// <summary>
    /// Runs the same teardown as a completion, and also cancels the sequencer, releases the hold
    /// and post-release owners and clears the legacy right-stick value. It requires the button to
    /// return to neutral, so a button still held does not start another flick at once.
    /// </summary>
    private void RecoverRightStickFromStaleSequence()
    {
        // Last-resort recovery for a completion callback that never arrived.
        _postRelease.Cancel(true);
        _bridge.ReleaseOwner("post_release");
        _bridge.ReleaseOwner(ButtonHoldOwner);
        _bridge.ClearLegacyStick(StickSide.Right);
        _bridge.UnlockRightStick(RhythmLockOwner);
        _bridge.IgnoreRightStick = false;
        _buttonCompletionActive = false;
        _buttonCompletionWatchdogDue = 0;
        _buttonHoldWasActive = false;
        _buttonMustReturnNeutral = true;
        _buttonReleasedFrames = 0;
        _quickStop.CompleteRhythmSequence();
    }

    private void ClearButtonHold()
    {
        _bridge.ReleaseOwner(ButtonHoldOwner);
        if (_buttonHoldWasActive)
            _bridge.IgnoreRightStick = false;
        _buttonHoldWasActive = false;
        _buttonReleasedFrames = 0;
    }

    /// <summary>
    /// A meter starting with "straight", trimmed and in any case, maps to "straight"; every other
    /// meter, including empty, maps to "arrow".
    /// </summary>
    private static string MeterProfile(string meter)
    {
        return meter.Trim().ToLowerInvariant().StartsWith("straight", StringComparison.Ordinal)
            ? "straight"
            : "arrow";
    }

    private enum CompletionKind
    {
        Regular,
        StickRhythm,
        ButtonRhythm
    }
    /// <summary>
    /// The defaults let Regular and ButtonRhythm requests omit fields they do not use; ButtonRhythm
    /// requests keep RightStickShot false and both release values at 0.
    /// </summary>
    private readonly record struct CompletionRequest(
        CompletionKind Kind,
        string Meter,
        double RhythmTempo,
        StickAxis Axis,
        float AxisValue,
        bool RightStickShot = false,
        float ReleaseRx = 0,
        float ReleaseRy = 0);
}
