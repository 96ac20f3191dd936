using System.Diagnostics;
using DilemmaDesktop.NativeRuntime.Controller;

namespace DilemmaDesktop.NativeRuntime.Gameplay;

/// <summary>
/// Runs the timed input steps after a shot release, one sequence at a time. Each step sets its
/// inputs when it starts; after the last one the owner is released, and a rhythm sequence reports
/// its end through the callback. Ticked by RhythmSequenceManager.
/// </summary>
public sealed class PostReleaseSequencer
{
    private const string Owner = "post_release";
    /// <summary>
    /// Above every gameplay owner (the rhythm button hold is 120), so the steps alone drive what
    /// they set.
    /// </summary>
    private const int Priority = 130;
    /// <summary>
    /// The rhythm flick stays out at least this long so one game frame sees it.
    /// </summary>
    private const double MinFlickSeconds = 0.05;
    /// <summary>
    /// Centred right stick after the flick before the sequence ends. A button rhythm then lasts
    /// tempo + 0.03 + 0.05 s (at least 0.13 s), well inside the manager's tempo + 0.56 s watchdog.
    /// </summary>
    private const double SettleSeconds = 0.05;
    private const float FlickValue = 0.99f;

    private readonly ControllerBridge _bridge;
    private readonly Action _onRhythmComplete;
    private Step[] _steps = [];
    private int _index = -1;
    private long _due;
    private bool _rhythm;

    public PostReleaseSequencer(ControllerBridge bridge, Action onRhythmComplete)
    {
        _bridge = bridge;
        _onRhythmComplete = onRhythmComplete;
    }

    public bool Active => _index >= 0;

    /// <summary>
    /// Keeps the shot released for releaseSeconds: Square held up, or for a right-stick shot the
    /// right stick centred, and with neutralLeftStick the left stick centred too (no movement while
    /// the ball leaves). Afterwards the physical pad, still at releaseRx/releaseRy or not, takes
    /// over again.
    /// </summary>
    public void CompleteRegular(double releaseSeconds, bool neutralLeftStick, bool rightStickShot, float releaseRx, float releaseRy)
    {
        Start(false, new Step(releaseSeconds, () =>
        {
            if (rightStickShot)
                CentreStick(StickSide.Right);
            else
                _bridge.SetButton(PadButton.Square, pressed: false, Owner, Priority);
            if (neutralLeftStick)
                CentreStick(StickSide.Left);
        }));
    }

    /// <summary>
    /// A stick rhythm: the right stick returns to centre for the profile's release window (arrow
    /// 0.02 s, straight 0.03 s, as for regular shots), flicks to axisValue on the given axis for
    /// the tempo, settles at centre, then the sequence ends. The physical stick (releaseRx,
    /// releaseRy) is overridden on both axes throughout.
    /// </summary>
    public void CompleteRhythm(StickAxis axis, float axisValue, string profile, double rhythmTempo, float releaseRx, float releaseRy)
    {
        var window = profile == "arrow" ? 0.02 : 0.03;
        StartRhythm(axis, axisValue, window, rhythmTempo);
    }

    /// <summary>
    /// A button rhythm: the held -0.99 pull-down is answered by a push up, with the straight
    /// release window.
    /// </summary>
    public void CompleteButtonRhythm(double rhythmTempo) => StartRhythm(StickAxis.Y, FlickValue, 0.03, rhythmTempo);

    /// <summary>
    /// Loops, so a late tick passes through several steps; each due time builds on the previous
    /// one.
    /// </summary>
    public void Tick()
    {
        var now = Stopwatch.GetTimestamp();
        while (_index >= 0 && now >= _due)
        {
            if (++_index < _steps.Length)
            {
                _steps[_index].Apply();
                _due += ToTicks(_steps[_index].Seconds);
                continue;
            }
            _index = -1;
            _bridge.ReleaseOwner(Owner);
            if (_rhythm)
                _onRhythmComplete();
        }
    }

    /// <summary>
    /// Stops the sequence without the callback. releaseInputs drops what the steps set; false
    /// leaves those inputs where they are.
    /// </summary>
    public void Cancel(bool releaseInputs)
    {
        _index = -1;
        _due = 0;
        if (releaseInputs)
            _bridge.ReleaseOwner(Owner);
    }

    private void StartRhythm(StickAxis axis, float axisValue, double window, double rhythmTempo)
    {
        var other = axis == StickAxis.Y ? StickAxis.X : StickAxis.Y;
        Start(true,
            new Step(window, () => CentreStick(StickSide.Right)),
            new Step(Math.Max(MinFlickSeconds, rhythmTempo), () =>
            {
                _bridge.SetStick(StickSide.Right, axis, axisValue, Owner, Priority);
                _bridge.SetStick(StickSide.Right, other, 0.0f, Owner, Priority);
            }),
            new Step(SettleSeconds, () => CentreStick(StickSide.Right)));
    }

    /// <summary>
    /// A new sequence replaces a running one, whose callback then never comes.
    /// </summary>
    private void Start(bool rhythm, params Step[] steps)
    {
        Cancel(true);
        _rhythm = rhythm;
        _steps = steps;
        _index = 0;
        steps[0].Apply();
        _due = Stopwatch.GetTimestamp() + ToTicks(steps[0].Seconds);
    }

    private void CentreStick(StickSide side)
    {
        _bridge.SetStick(side, StickAxis.X, 0.0f, Owner, Priority);
        _bridge.SetStick(side, StickAxis.Y, 0.0f, Owner, Priority);
    }

    private static long ToTicks(double seconds) => (long)(Math.Max(0, seconds) * Stopwatch.Frequency);

    private readonly record struct Step(double Seconds, Action Apply);
}
