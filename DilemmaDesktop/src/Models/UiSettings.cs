namespace DilemmaDesktop.Models;

/// <summary>
/// The desktop's own preferences, saved by UiSettingsStore as desktop_ui.json. Theme defaults are
/// ThemeManager's.
/// </summary>
public sealed class UiSettings
{
    public string Accent { get; set; } = "orange";
    public string Appearance { get; set; } = "custom";
    public string CustomGradientColor1 { get; set; } = "#0C0F13";
    public string CustomGradientColor2 { get; set; } = "#3A2108";
    public string CustomGradientDirection { get; set; } = "top_left_bottom_right";
    public string CustomPanelBackground { get; set; } = "opaque";
    public string DetectionBoxColor { get; set; } = "#FF0000";
    public string DetectionBoxSizingMode { get; set; } = "tight";
    public int ThemeStorageVersion { get; set; }
    public int InterfaceScalePercent { get; set; } = 100;
    public int PreviewRefreshRate { get; set; } = 60;
    public bool ShowAdditionalTimingModifiers { get; set; }

    public string CaptureDeviceName { get; set; } = string.Empty;
    public string CaptureAudioSourceId { get; set; } = "auto";
    public string CaptureAudioPlaybackId { get; set; } = "default";
    public bool OutputSoundEnabled { get; set; } = true;
    public int OutputSoundVolumePercent { get; set; } = 100;

    public bool ClipEnabled { get; set; }
    public int ClipDurationSeconds { get; set; } = 30;
    public int ClipFps { get; set; } = 30;
    public string ClipFolder { get; set; } = string.Empty;
    public bool ClipIncludeOverlays { get; set; }
    public bool ClipIncludeCaptureAudio { get; set; }
    public bool ClipIncludeDesktopAudio { get; set; }
    /// <summary>The clip hotkey's display text (a key gesture such as "Ctrl+F9"); empty for none.</summary>
    public string ClipHotkey { get; set; } = string.Empty;
    public int ClipAudioPreferencesVersion { get; set; }
}
