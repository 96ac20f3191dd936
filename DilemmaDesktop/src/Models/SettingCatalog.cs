namespace DilemmaDesktop.Models;

/// <summary>
/// Every runtime setting the window shows and the runtime reads. Sections are the headings that
/// ResetScopeForSection maps (the reset scopes). Timing values are meter fill percentages; rhythm
/// tempos are seconds (the window shows them times 100).
/// </summary>
public static class SettingCatalog
{
    private static readonly IReadOnlyList<OptionItem> ShotButtons = Options(("Stick", "Stick"), ("L1", "L1"), ("R1", "R1"), ("L3", "L3"), ("R3", "R3"), ("Triangle", "Triangle"), ("Circle", "Circle"));

    public static IReadOnlyList<SettingDefinition> All { get; } = new SettingDefinition[]
    {
        new("humanized_square_timing", "Square Timing", "Timing", SettingKind.Slider, 90, 50, 100, 1, Tooltip: "Humanized: the meter fill (percent) at which a Square shot is released."),
        new("humanized_stick_timing", "Stick Timing", "Timing", SettingKind.Slider, 88, 50, 100, 1, Tooltip: "Humanized: the meter fill (percent) at which a Right Stick shot is released."),
        new("humanized_rhythm_timing", "Rhythm Timing", "Timing", SettingKind.Slider, 86, 50, 100, 1, Tooltip: "Humanized: the meter fill (percent) at which a rhythm shot is completed."),
        new("humanized_rhythm_tempo", "Rhythm Tempo", "Timing", SettingKind.Slider, 0.2, 0, 1.5, 0.001, Tooltip: "Humanized: seconds between the two flicks of a rhythm shot."),
        new("timing_offset", "Timing Offset", "Timing", SettingKind.Slider, 90, 50, 100, 1, Tooltip: "Legacy: the meter fill (percent) at which a regular shot is released."),
        new("rhythm_push", "Rhythm Timing", "Timing", SettingKind.Slider, 86, 50, 100, 1, Tooltip: "Legacy: the meter fill (percent) at which a rhythm shot is completed."),
        new("rhythm_tempo", "Rhythm Tempo", "Timing", SettingKind.Slider, 0.2, 0, 1.5, 0.001, Tooltip: "Legacy: seconds between the two flicks of a rhythm shot."),
        new("timing_incrementer", "Timing Incrementer", "Timing", SettingKind.Toggle, false),
        new("shooting_debug", "Shooting Debug", "Timing", SettingKind.Toggle, false, Tooltip: "Log the meter fill and the threshold of every completed shot."),
        new("l2_stick_modifier", "L2 + Stick", "Timing Modifiers", SettingKind.Combo, "post_move", Options: Options(("Post Move", "post_move"), ("No Dip", "no_dip")), Tooltip: "The modifier applied when L2 / LT is held during a shot."),
        new("post_offset", "Post Move Offset", "Timing Modifiers", SettingKind.Slider, 0, -20, 20, 1, Tooltip: "Added to the timing of Right Stick shots taken with L2 / LT held."),
        new("no_dip_timing", "No Dip Offset", "Timing Modifiers", SettingKind.Slider, 0, -20, 20, 1, Tooltip: "Added to the timing of shots taken with L2 / LT held."),
        new("rhythm_shooting", "Rhythm Shooting", "Shooting", SettingKind.Toggle, false, Tooltip: "Shots started with the Rhythm Button are completed as rhythm shots."),
        new("rhythm_button", "Rhythm Button", "Shooting", SettingKind.Combo, "Stick", Options: ShotButtons),
        new("killswitch", "Killswitch", "Shooting", SettingKind.Toggle, false, Tooltip: "Pass the controller through untouched."),
        new("controller_behavior_mode", "Behavior", "Controller Behavior", SettingKind.Combo, "constrained", Options: Options(("Humanized", "constrained"), ("Legacy", "legacy"))),
        new("no_meter_enabled", "No Meter", "No Meter", SettingKind.Toggle, false, Tooltip: "Release by time after the shot starts instead of by the meter."),
        new("no_meter_timing", "No Meter Timing (ms)", "No Meter", SettingKind.Slider, 520, 200, 1000, 1),
        new("meter_type", "Meter", "Meter", SettingKind.Combo, "straight", Options: Options(("Straight", "straight"), ("Arrow", "arrow"))),
        new("meter_position", "Meter Position", "Meter", SettingKind.Combo, "feet", Options: Options(("Feet", "feet"), ("Head", "head"))),
        new("meter_color", "Meter Color", "Meter", SettingKind.Combo, "White", Options: Options(("White", "White"), ("Green", "Green"), ("Yellow", "Yellow"), ("Purple", "Purple"), ("Red", "Red"), ("Blue", "Blue"))),
        new("cc_profile", "Capture Color Profile", "Meter", SettingKind.Combo, "standard", Options: Options(("Standard", "standard"), ("Washed Out", "wide")), Tooltip: "Wide accepts colours further from the meter colour, for capture cards that shift colour."),
        new("dribble_moves_enabled", "Dribble Moves", "Dribble Moves", SettingKind.Toggle, false, Tooltip: "Uses R3."),
        new("quick_stop_enabled", "Quick Stop", "Quick Stop", SettingKind.Toggle, false, Tooltip: "Legacy mode only: stop and shoot while moving."),
        new("quick_stop_button", "Quick Stop Button", "Quick Stop", SettingKind.Combo, "L1", Options: ShotButtons),
        new("quick_stop_method", "Quick Stop Method", "Quick Stop", SettingKind.Combo, "right_stick_flick", Options: Options(("Right Stick Flick", "right_stick_flick"), ("L2", "l2"))),
        new("quick_stop_delay_ms", "Quick Stop Delay (ms)", "Quick Stop", SettingKind.Slider, 100, 1, 500, 1),
        new("syncer_mode", "Syncer", "Syncer", SettingKind.Combo, "legacy", Options: Options(("Dynamic", "legacy"), ("Auto Delay (2K27)", "marc"))),
        new("syncer_use_advanced_options", "Advanced Options", "Syncer", SettingKind.Toggle, false),
        new("syncer_legacy_threshold", "Desync Threshold (ms)", "Syncer", SettingKind.Slider, 3.0, 0.5, 20, 0.5),
        new("syncer_legacy_ceiling", "Desync Ceiling (ms)", "Syncer", SettingKind.Slider, 12.0, 1, 50, 0.5),
        new("syncer_legacy_shape_seconds", "Shaping Time (s)", "Syncer", SettingKind.Slider, 2.0, 0.5, 10, 0.5),
        new("syncer_legacy_min_gap_ms", "Minimum Gap (ms)", "Syncer", SettingKind.Slider, 3.0, 0, 20, 0.5),
        new("syncer_marc_delay_ms", "Delay (ms)", "Syncer", SettingKind.Slider, 10.5, 0, 50, 0.5),
        new("syncer_marc_tick_ms", "Tick (ms)", "Syncer", SettingKind.Slider, 33.3, 8, 100, 0.1),
        new("syncer_marc_disc_limit", "Discard Limit", "Syncer", SettingKind.Number, 1200),
        new("syncer_marc_delay_enabled", "Delay", "Syncer", SettingKind.Toggle, true),
        new("syncer_marc_buffer_enabled", "Buffer", "Syncer", SettingKind.Toggle, true),
        new("syncer_marc_auto", "Auto", "Syncer", SettingKind.Toggle, true),
        new("syncer_marc_size_disc", "Size Discard", "Syncer", SettingKind.Toggle, true),
    };

    private static IReadOnlyList<OptionItem> Options(params (string Label, string Value)[] items) => items.Select(i => new OptionItem(i.Label, i.Value)).ToArray();
}
