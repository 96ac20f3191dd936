/*
 * Describes one setting: its key, label, section, control kind and default value, with optional
 * range, options and tooltip.
 */
namespace DilemmaDesktop.Models; public enum SettingKind{Toggle,Combo,Slider,Number,Text}

/// <summary>
/// Min, Max and Step default to 0, 0 and 1, and Options stays null unless supplied.
/// </summary>
public sealed record SettingDefinition(
    string Key,
    string Label,
    string Section,
    SettingKind Kind,
    object? Default,
    double Min = 0,
    double Max = 0,
    double Step = 1,
    IReadOnlyList<OptionItem>? Options = null,
    string? Tooltip = null,
    bool ReadOnly = false);
