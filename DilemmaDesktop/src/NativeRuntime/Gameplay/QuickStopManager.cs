/*
 * Drives a timed quick-stop input sequence on top of a ControllerBridge. Each Tick first advances
 * any running sequence by Stopwatch time, then reads settings and input. A fresh press of the
 * activation button, or a right-stick push past 0.79 when the button is "STICK", starts a sequence
 * only while the left stick is past 0.2. The sequence runs Pulse (L2 or right stick up for 30 ms),
 * then NeutralDelay (right stick neutral and left stick locked for the configured delay), then
 * Shot, which holds Square or a rhythm right-stick pull under named owners. The shot stays held
 * until a caller invokes ReleaseShot or ReleaseRhythmShot, and CompleteRhythmSequence or
 * CancelSequence returns the stage to Idle.
 */
using System.Diagnostics;
using DilemmaDesktop.NativeRuntime.Controller;
using DilemmaDesktop.NativeRuntime.Settings;

namespace DilemmaDesktop.NativeRuntime.Gameplay;

public sealed class QuickStopManager
{
    /// <summary>
    /// Each owner name labels one group of overrides pushed to the bridge, so each group can be
    /// released on its own with ReleaseOwner; the priorities rise from the activation block (80) to
    /// the movement lock (110).
    /// </summary>
    private const string BlockOwner = "quick_stop_activation";
    private const string ActionOwner = "quick_stop_action";
    private const string ShotOwner = "quick_stop_shot";
    private const string RhythmOwner = "quick_stop_rhythm";
    private const string MovementOwner = "quick_stop_movement_lock";
    private const int BlockPriority = 80;
    private const int ActionPriority = 90;
    private const int ShotPriority = 100;
    private const int MovementPriority = 110;
    /// <summary>
    /// A "STICK" activation counts as pressed when the right stick's magnitude on either axis is
    /// above this value.
    /// </summary>
    private const float StickThreshold = 0.79f;
    /// <summary>
    /// At the moment of the press, the left stick's magnitude on either axis must exceed this value
    /// for a sequence to start.
    /// </summary>
    private const float LeftStickThreshold = 0.2f;
    private const int PulseMs = 30;

    private readonly ControllerBridge _bridge;
    private readonly Action<string>? _log;
    private bool _activationWasPressed;
    /// <summary>
    /// True from a press that started a sequence until that press is released; only an engaged
    /// press keeps the activation block on and can cancel the sequence on release.
    /// </summary>
    private bool _activationEngaged;
    /// <summary>
    /// Set by ReleaseShot or ReleaseRhythmShot, so releasing the activation input afterwards no
    /// longer cancels the sequence.
    /// </summary>
    private bool _releaseCommitted;
    private volatile bool _shotActive;
    private volatile bool _rhythmActive;
    private bool _movementLocked;
    private bool _conflictReported;
    private Stage _stage = Stage.Idle;
    /// <summary>
    /// Stopwatch timestamp at which the current Pulse or NeutralDelay stage ends; zero when no
    /// stage is timed.
    /// </summary>
    private long _due;
    private bool _rhythmEnabledForSequence;
    private volatile bool _consumingStick;
    /// <summary>
    /// Backing field for CurrentBlockedButton; Volatile has no overload for enum types, so the
    /// value is kept as its int bit pattern.
    /// </summary>
    private int _currentBlockedButtonBits;
    /// <summary>
    /// Defaults used until the first enabled Tick overwrites them from settings.
    /// </summary>
    private string _method = "right_stick_flick";
    private int _delayMs = 100;
    private string _activeButton = string.Empty;

    public QuickStopManager(ControllerBridge bridge, Action<string>? log = null)
    {
        _bridge = bridge;
        _log = log;
    }

    public bool ShootingActive => _shotActive;
    public bool RhythmActive => _rhythmActive;
    public bool MovementLocked => _movementLocked;
    public bool ConsumingStick => _consumingStick;
    public bool ConsumingSquare => CurrentBlockedButton == PadButton.Square;
    public PadButton CurrentBlockedButton
    {
        get => (PadButton)(uint)Volatile.Read(ref _currentBlockedButtonBits);
        private set => Volatile.Write(ref _currentBlockedButtonBits, (int)(uint)value);
    }

    /// <summary>
    /// Advances timed stages, applies the settings gate, then tracks press and release edges of the
    /// activation input against _activationWasPressed from the previous call.
    /// </summary>
    public void Tick(RuntimeSettingsSnapshot settings, in ControllerState input)
    {
        Advance();
        var activation = NormalizeButton(settings.QuickStopButton);
        var rhythmButton = NormalizeButton(settings.RhythmButton);
        // Quick stop runs only when it is enabled, the killswitch is off and the behavior mode is
        // "legacy" in any case.
        var enabled = settings.QuickStopEnabled &&
            !settings.Killswitch &&
            settings.ControllerBehaviorMode.Equals("legacy", StringComparison.OrdinalIgnoreCase);
        // An activation equal to the rhythm button disables quick stop; the conflict is logged
        // once, and any tick without the conflict resets the flag so a later conflict is logged
        // again.
        if (enabled && activation.Length > 0 && rhythmButton.Length > 0 && activation == rhythmButton)
        {
            if (!_conflictReported)
            {
                _log?.Invoke("[Quick Stop] disabled: Quick Stop Button cannot match Rhythm Button.");
                _conflictReported = true;
            }
            enabled = false;
        }
        else
        {
            _conflictReported = false;
        }

        // When disabled, all edge state and every override, including the activation block, are
        // dropped, so re-enabling starts with the input treated as released.
        if (!enabled)
        {
            _activationWasPressed = false;
            _activationEngaged = false;
            CurrentBlockedButton = PadButton.None;
            _consumingStick = false;
            CancelSequence(keepActivationBlock: false);
            return;
        }

        _method = NormalizeMethod(settings.QuickStopMethod);
        // Example: a configured delay of 0 becomes 1 ms and 900 becomes 500 ms.
        _delayMs = Math.Clamp(settings.QuickStopDelayMs, 1, 500);
        var isPressed = ActivationPressed(activation, input);
        var leftStickPastThreshold = Math.Max(
            Math.Abs(input.LX),
            Math.Abs(input.LY)) > LeftStickThreshold;
        // A named button is reported as blocked on every enabled tick, pressed or not, and the
        // stick block owner is released; for "STICK", SetActivationBlock handles the stick
        // neutralising instead.
        if (activation != "STICK")
        {
            CurrentBlockedButton = ControllerNames.Button(activation);
            _consumingStick = false;
            _bridge.ReleaseOwner(BlockOwner);
        }
        else
        {
            CurrentBlockedButton = PadButton.None;
        }
        // On a rising edge, a moving left stick engages the press and starts a sequence; with the
        // left stick near centre the press only unblocks the right stick.
        if (isPressed && !_activationWasPressed)
        {
            if (leftStickPastThreshold)
            {
                _activationEngaged = true;
                _releaseCommitted = false;
                _activeButton = activation;
                SetActivationBlock(activation, blocked: true);
                StartSequence(_method, _delayMs, settings.RhythmShooting);
            }
            else
            {
                _activationEngaged = false;
                _activeButton = string.Empty;
                if (activation == "STICK")
                    SetActivationBlock(activation, blocked: false);
            }
        }

        // Re-applies the block on each tick of an engaged hold, so for "STICK" the right stick
        // stays pinned at neutral.
        if (isPressed && _activationEngaged)
            SetActivationBlock(activation, blocked: true);

        // On a falling edge, a release before any shot release was committed aborts the sequence;
        // a named button keeps its block through that cancel.
        if (!isPressed && _activationWasPressed)
        {
            if (_activationEngaged && !_releaseCommitted)
                CancelSequence(keepActivationBlock: activation != "STICK");
            else if (activation == "STICK")
                SetActivationBlock(activation, blocked: false);
            _activationEngaged = false;
            _activeButton = string.Empty;
        }

        _activationWasPressed = isPressed;
        // While released, a "STICK" activation never holds the right stick, while a named button
        // stays reported as blocked.
        if (!isPressed)
        {
            if (activation == "STICK")
                SetActivationBlock(activation, blocked: false);
            else
                CurrentBlockedButton = ControllerNames.Button(activation);
        }
    }

    /// <summary>
    /// Releases every owner from a previous sequence first, so a restart leaves no old trigger,
    /// stick, shot or movement lock in place. Example: method "l2" holds the left trigger at 1.0,
    /// and any other method pushes the right stick straight up (X 0, Y 1.0); either way the Pulse
    /// stage ends 30 ms later.
    /// </summary>
    private void StartSequence(string method, int delayMs, bool rhythmEnabled)
    {
        _bridge.ReleaseOwner(ActionOwner);
        _bridge.ReleaseOwner(ShotOwner);
        _bridge.ReleaseOwner(RhythmOwner);
        ReleaseMovement();
        _shotActive = false;
        _rhythmActive = false;
        _releaseCommitted = false;
        _rhythmEnabledForSequence = rhythmEnabled;
        _method = method;
        _delayMs = delayMs;
        if (method == "l2")
            _bridge.SetTrigger(TriggerSide.Left, 1.0f, ActionOwner, ActionPriority);
        else
        {
            _bridge.SetStick(StickSide.Right, StickAxis.X, 0.0f, ActionOwner, ActionPriority);
            _bridge.SetStick(StickSide.Right, StickAxis.Y, 1.0f, ActionOwner, ActionPriority);
        }
        _stage = Stage.Pulse;
        _due = AfterMs(PulseMs);
    }

    /// <summary>
    /// The loop lets one call pass through several stages. Each due time is added to the previous
    /// one rather than to now, so a late call does not stretch the sequence. Example with a 100 ms
    /// delay: started at t, neutral begins at t+30 ms and the shot at t+130 ms; if the next call
    /// comes at t+200 ms, both stages run in that single call.
    /// </summary>
    private void Advance()
    {
        var now = Stopwatch.GetTimestamp();
        while (_stage != Stage.Idle && _stage != Stage.Shot && now >= _due)
        {
            switch (_stage)
            {
                case Stage.Pulse:
                    // The L2 method releases the trigger here; both methods then hold the right
                    // stick at neutral under the action owner and lock the left stick for the
                    // delay.
                    if (_method == "l2")
                        _bridge.ReleaseOwner(ActionOwner);
                    _bridge.SetStick(StickSide.Right, StickAxis.X, 0.0f, ActionOwner, ActionPriority);
                    _bridge.SetStick(StickSide.Right, StickAxis.Y, 0.0f, ActionOwner, ActionPriority);
                    LockMovement();
                    _stage = Stage.NeutralDelay;
                    _due += ToTicks(_delayMs);
                    break;
                case Stage.NeutralDelay:
                    _bridge.ReleaseOwner(ActionOwner);
                    // The rhythm choice was fixed when the sequence started, so a settings change
                    // mid-sequence does not switch the shot type.
                    if (_rhythmEnabledForSequence)
                    {
                        // A rhythm shot pulls the right stick down (Y -0.99) at shot priority and
                        // sets IgnoreRightStick; a regular shot holds Square instead.
                        _bridge.SetStick(StickSide.Right, StickAxis.X, 0.0f, RhythmOwner, ShotPriority);
                        _bridge.SetStick(StickSide.Right, StickAxis.Y, -0.99f, RhythmOwner, ShotPriority);
                        _bridge.IgnoreRightStick = true;
                        _rhythmActive = true;
                        _log?.Invoke($"[Quick Stop] {MethodLabel(_method)} -> {PulseMs} ms pulse + {_delayMs} ms neutral -> rhythm shot");
                    }
                    else
                    {
                        _bridge.SetButton(PadButton.Square, pressed: true, ShotOwner, ShotPriority);
                        _shotActive = true;
                        _log?.Invoke($"[Quick Stop] {MethodLabel(_method)} -> {PulseMs} ms pulse + {_delayMs} ms neutral -> regular shot");
                    }
                    _stage = Stage.Shot;
                    // The shot is released by the caller; it is never auto-released here.
                    _due = 0;
                    break;
            }
        }
    }

    /// <summary>
    /// Releases Square and the movement lock and commits the release; the stage stays at Shot, so
    /// Advance does nothing until the next StartSequence or CancelSequence.
    /// </summary>
    public void ReleaseShot()
    {
        _bridge.ReleaseOwner(ShotOwner);
        ReleaseMovement();
        _shotActive = false;
        _releaseCommitted = true;
        _stage = Stage.Shot;
    }

    /// <summary>
    /// Releases only the rhythm stick pull; the movement lock stays until CompleteRhythmSequence or
    /// CancelSequence.
    /// </summary>
    public void ReleaseRhythmShot()
    {
        _bridge.ReleaseOwner(RhythmOwner);
        _rhythmActive = false;
        _releaseCommitted = true;
        _stage = Stage.Shot;
    }

    public void CompleteRhythmSequence()
    {
        ReleaseMovement();
        _stage = Stage.Idle;
    }

    /// <summary>
    /// _rhythmActive is read before it is cleared, so IgnoreRightStick is reset only when a live
    /// rhythm shot had set it. With keepActivationBlock true the activation block survives, so a
    /// named button held after an aborted sequence stays consumed.
    /// </summary>
    public void CancelSequence(bool keepActivationBlock = true)
    {
        var releaseRhythmIgnore = _rhythmActive;
        _bridge.ReleaseOwner(ActionOwner);
        _bridge.ReleaseOwner(ShotOwner);
        _bridge.ReleaseOwner(RhythmOwner);
        _shotActive = false;
        _rhythmActive = false;
        _releaseCommitted = false;
        _stage = Stage.Idle;
        _due = 0;
        if (releaseRhythmIgnore)
            _bridge.IgnoreRightStick = false;
        ReleaseMovement();
        if (!keepActivationBlock)
        {
            _bridge.ReleaseOwner(BlockOwner);
            CurrentBlockedButton = PadButton.None;
            _consumingStick = false;
        }
    }

    /// <summary>
    /// Also forgets the previous press, so if the activation input is still held, the next Tick
    /// treats it as a fresh press.
    /// </summary>
    public void Cancel()
    {
        _activationWasPressed = false;
        _activationEngaged = false;
        _activeButton = string.Empty;
        CancelSequence(keepActivationBlock: false);
    }

    /// <summary>
    /// Pins the left stick to zero at the highest priority used here (110) for the neutral delay
    /// and the shot.
    /// </summary>
    private void LockMovement()
    {
        _bridge.SetStick(StickSide.Left, StickAxis.X, 0.0f, MovementOwner, MovementPriority);
        _bridge.SetStick(StickSide.Left, StickAxis.Y, 0.0f, MovementOwner, MovementPriority);
        _movementLocked = true;
    }

    private void ReleaseMovement()
    {
        _bridge.ReleaseOwner(MovementOwner);
        _movementLocked = false;
    }

    /// <summary>
    /// For "STICK", the right stick is pinned to neutral under the block owner while blocked; a
    /// named button uses no stick override and its block is reported only through
    /// CurrentBlockedButton.
    /// </summary>
    private void SetActivationBlock(string button, bool blocked)
    {
        if (button == "STICK")
        {
            _consumingStick = blocked;
            CurrentBlockedButton = PadButton.None;
            if (blocked)
            {
                _bridge.SetStick(StickSide.Right, StickAxis.X, 0.0f, BlockOwner, BlockPriority);
                _bridge.SetStick(StickSide.Right, StickAxis.Y, 0.0f, BlockOwner, BlockPriority);
            }
            else
                _bridge.ReleaseOwner(BlockOwner);
            return;
        }

        _consumingStick = false;
        CurrentBlockedButton = blocked ? ControllerNames.Button(button) : PadButton.None;
        _bridge.ReleaseOwner(BlockOwner);
    }

    private static bool ActivationPressed(string button, in ControllerState input)
    {
        return button == "STICK"
            ? MathF.Abs(input.RX) > StickThreshold || MathF.Abs(input.RY) > StickThreshold
            : input.IsPressed(ControllerNames.Button(button));
    }

    /// <summary>
    /// Trims and uppercases the value; "stick" in any case becomes "STICK" and null becomes empty,
    /// so comparisons elsewhere can be exact.
    /// </summary>
    private static string NormalizeButton(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return normalized.Equals("stick", StringComparison.OrdinalIgnoreCase)
            ? "STICK"
            : normalized.ToUpperInvariant();
    }

    /// <summary>
    /// Only "l2" or "lt", trimmed and in any case, select L2; anything else, including null or
    /// empty, falls back to the right-stick flick.
    /// </summary>
    private static string NormalizeMethod(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return normalized is "l2" or "lt"
            ? "l2"
            : "right_stick_flick";
    }

    private static string MethodLabel(string value)
    {
        return value == "l2" ? "L2" : "Right Stick Flick";
    }

    /// <summary>
    /// Converts milliseconds to Stopwatch ticks, truncating; at a 10 MHz frequency, 100 ms is
    /// 1,000,000 ticks.
    /// </summary>
    private static long ToTicks(double ms)
    {
        return (long)(ms / 1000.0 * Stopwatch.Frequency);
    }

    private static long AfterMs(double ms)
    {
        return Stopwatch.GetTimestamp() + ToTicks(ms);
    }

    private enum Stage
    {
        Idle,
        Pulse,
        NeutralDelay,
        Shot
    }
}
