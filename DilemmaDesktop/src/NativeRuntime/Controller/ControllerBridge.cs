namespace DilemmaDesktop.NativeRuntime.Controller;

/// <summary>
/// Builds the output pad from the physical pad and the overrides that gameplay owners set. Each
/// stick axis, trigger and button keeps one override per owner; the highest priority wins and a tie
/// goes to the newest Sequence. Not thread-safe: the runtime loop ticks the managers and calls
/// Compose on one thread.
/// </summary>
public sealed class ControllerBridge
{
    /// <summary>
    /// Indexed LX, LY, RX, RY.
    /// </summary>
    private readonly Dictionary<string, OverrideValue<float>>[] _axes = [new(), new(), new(), new()];
    private readonly Dictionary<string, OverrideValue<float>>[] _triggers = [new(), new()];
    private readonly Dictionary<PadButton, Dictionary<string, OverrideValue<bool>>> _buttons = new();
    private readonly HashSet<string> _rightStickLocks = new();
    private long _sequence;

    /// <summary>
    /// While set, the physical right stick reads as centred; overrides still apply.
    /// </summary>
    public bool IgnoreRightStick { get; set; }

    public void SetStick(StickSide side, StickAxis axis, float value, string owner, int priority)
        => Set(_axes[(side == StickSide.Right ? 2 : 0) + (axis == StickAxis.Y ? 1 : 0)], value, owner, priority);

    public void SetTrigger(TriggerSide side, float value, string owner, int priority)
        => Set(_triggers[side == TriggerSide.Right ? 1 : 0], value, owner, priority);

    /// <summary>
    /// pressed: false holds the button up even while it is physically down.
    /// </summary>
    public void SetButton(PadButton button, bool pressed, string owner, int priority)
    {
        if (!_buttons.TryGetValue(button, out var slot))
            _buttons[button] = slot = new();
        Set(slot, pressed, owner, priority);
    }

    /// <summary>
    /// Drops every stick, trigger and button override of the owner; a right-stick lock is only
    /// undone by UnlockRightStick.
    /// </summary>
    public void ReleaseOwner(string owner)
    {
        foreach (var slot in _axes)
            slot.Remove(owner);
        foreach (var slot in _triggers)
            slot.Remove(owner);
        foreach (var slot in _buttons.Values)
            slot.Remove(owner);
    }

    /// <summary>
    /// While any owner holds the lock, the physical right stick reads as centred, like
    /// IgnoreRightStick, so only overrides drive it.
    /// </summary>
    public void LockRightStick(string owner) => _rightStickLocks.Add(owner);

    public void UnlockRightStick(string owner) => _rightStickLocks.Remove(owner);

    /// <summary>
    /// Last-resort recovery: drops the overrides of every owner on both axes of that stick.
    /// </summary>
    public void ClearLegacyStick(StickSide side)
    {
        var first = side == StickSide.Right ? 2 : 0;
        _axes[first].Clear();
        _axes[first + 1].Clear();
    }

    /// <summary>
    /// The output pad: the physical state with the winning overrides in place, clamped.
    /// </summary>
    public ControllerState Compose(in ControllerState physical)
    {
        var ignoreRight = IgnoreRightStick || _rightStickLocks.Count > 0;
        var buttons = physical.Buttons;
        foreach (var (button, slot) in _buttons)
        {
            if (Winner(slot) is { } pressed)
                buttons = pressed.Value ? buttons | button : buttons & ~button;
        }
        return new ControllerState(
            buttons,
            Winner(_axes[0])?.Value ?? physical.LX,
            Winner(_axes[1])?.Value ?? physical.LY,
            Winner(_axes[2])?.Value ?? (ignoreRight ? 0f : physical.RX),
            Winner(_axes[3])?.Value ?? (ignoreRight ? 0f : physical.RY),
            Winner(_triggers[0])?.Value ?? physical.L2,
            Winner(_triggers[1])?.Value ?? physical.R2).Clamp();
    }

    /// <summary>
    /// Every call is a new claim, so it is the newest for ties.
    /// </summary>
    private void Set<T>(Dictionary<string, OverrideValue<T>> slot, T value, string owner, int priority)
        => slot[owner] = new OverrideValue<T>(value, owner, priority, ++_sequence);

    private static OverrideValue<T>? Winner<T>(Dictionary<string, OverrideValue<T>> slot)
    {
        OverrideValue<T>? best = null;
        foreach (var candidate in slot.Values)
        {
            if (best is null || candidate.Priority > best.Priority ||
                (candidate.Priority == best.Priority && candidate.Sequence > best.Sequence))
                best = candidate;
        }
        return best;
    }
}
