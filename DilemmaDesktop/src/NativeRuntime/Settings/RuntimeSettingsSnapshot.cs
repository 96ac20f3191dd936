namespace DilemmaDesktop.NativeRuntime.Settings;

/// <summary>
/// The settings that the runtime loop reads once per tick and hands to the gameplay managers.
/// Button values are the names of the rhythm and quick-stop button settings ("Stick" or a button).
/// </summary>
public sealed record RuntimeSettingsSnapshot
{
    public bool QuickStopEnabled { get; init; }
    public string QuickStopButton { get; init; } = string.Empty;
    public string QuickStopMethod { get; init; } = string.Empty;
    public int QuickStopDelayMs { get; init; }
    public bool RhythmShooting { get; init; }
    public string RhythmButton { get; init; } = string.Empty;
    public bool Killswitch { get; init; }
    /// <summary>
    /// "legacy" or "constrained".
    /// </summary>
    public string ControllerBehaviorMode { get; init; } = string.Empty;
}
