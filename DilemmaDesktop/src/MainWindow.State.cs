/*
 * Converts stored settings, held as JSON values, into typed values and keeps controls in step with
 * them. The GetState methods look a key up in _state, and GetString, GetInt and GetBool read a
 * property of a JSON object. Both then hand the value to the As converters, which return the
 * caller's fallback when the value can't be converted. AsInt, AsLong and AsDouble first try the
 * JSON number and then parse the text that AsString produces. The other helpers scale and format
 * slider numbers, select or read combo items by tag, and highlight buttons.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows.Controls;

namespace DilemmaDesktop;

public partial class MainWindow
{
    /// <summary>
    /// Only the two tempo keys are scaled; any other key's displayed value is returned unchanged.
    /// </summary>
    private static double ParseSliderDisplayValue(string key, double displayedValue)
    {
        if (!IsRhythmTempoSetting(key))
            return displayedValue;

        // Tempo sliders show the value times 100, so a displayed 150 becomes 1.5.
        return displayedValue / 100d;
    }

    /// <summary>
    /// The match ignores case, so "Rhythm_Tempo" also counts as a tempo key.
    /// </summary>
    private static bool IsRhythmTempoSetting(string key)
    {
        return string.Equals(key, "rhythm_tempo", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(key, "humanized_rhythm_tempo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Steps of 1 or more print whole numbers; any step below 0.001, such as 0.0005, gets five
    /// decimal places.
    /// </summary>
    private static string FormatNumber(double value, double step)
    {
        if (step >= 1)
        {
            // Math.Round rounds midpoints to even, so 2.5 prints "2".
            return Math.Round(value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Decimal places follow the step size: a step of 0.05 gives two places, so 0.5 prints
        // "0.50" and then trims to "0.5".
        var digits = step >= 0.1 ? 1 : step >= 0.01 ? 2 : step >= 0.001 ? 3 : 5;
        // The "F" format always writes a decimal point here, so trimming removes only fractional
        // zeros and any trailing point: 2.00 becomes "2".
        return value.ToString("F" + digits, System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    }

    /// <summary>
    /// A missing key returns the fallback directly; a key that is present but can't be converted
    /// gets the same fallback from its As method.
    /// </summary>
    private bool GetStateBool(string key, bool fallback = false) => _state.TryGetValue(key, out var value) ? AsBool(value, fallback) : fallback;
    private string GetStateString(string key, string fallback = "") => _state.TryGetValue(key, out var value) ? AsString(value, fallback) : fallback;
    private int GetStateInt(string key, int fallback = 0) => _state.TryGetValue(key, out var value) ? AsInt(value, fallback) : fallback;
    private long GetStateLong(string key, long fallback = 0) => _state.TryGetValue(key, out var value) ? AsLong(value, fallback) : fallback;

    /// <summary>
    /// Numbers keep their raw JSON text, so 1.50 stays "1.50"; null, objects and arrays give the
    /// fallback.
    /// </summary>
    private static string AsString(JsonElement v, string fallback = "") => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? fallback,
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => fallback
    };

    /// <summary>
    /// A number such as 2.5 fails TryGetInt32 and gives the fallback. A string that bool.TryParse
    /// rejects is never the fallback: it is true only for exact "1", "yes" or "on", so "YES" gives
    /// false.
    /// </summary>
    private static bool AsBool(JsonElement v, bool fallback = false) => v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => v.TryGetInt32(out var n) ? n != 0 : fallback,
        JsonValueKind.String => bool.TryParse(v.GetString(), out var b) ? b : v.GetString() is "1" or "yes" or "on",
        _ => fallback
    };

    /// <summary>
    /// A number like 3.0 fails TryGetInt32, and its raw text "3.0" then fails int.TryParse, so it
    /// yields the fallback.
    /// </summary>
    private static int AsInt(JsonElement v, int fallback) => v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : int.TryParse(AsString(v, ""), out n) ? n : fallback;
    /// <summary>
    /// A JSON string such as "42" is parsed from its text, so quoted numbers still convert.
    /// </summary>
    private static long AsLong(JsonElement v, long fallback) => v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : long.TryParse(AsString(v, ""), out n) ? n : fallback;
    /// <summary>
    /// The text is parsed with the invariant culture, so "1.5" works under any locale, while "1,5"
    /// fails and gives the fallback.
    /// </summary>
    private static double AsDouble(JsonElement v, double fallback) => v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : double.TryParse(AsString(v, ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : fallback;

    /// <summary>
    /// The root must be a JSON object, because TryGetProperty throws for any other value kind.
    /// </summary>
    private static string GetString(JsonElement root, string key, string fallback) => root.TryGetProperty(key, out var v) ? AsString(v, fallback) : fallback;
    private static int GetInt(JsonElement root, string key, int fallback) => root.TryGetProperty(key, out var v) ? AsInt(v, fallback) : fallback;
    private static bool GetBool(JsonElement root, string key, bool fallback = false) => root.TryGetProperty(key, out var v) ? AsBool(v, fallback) : fallback;

    private static void SelectComboByTag(ComboBox combo, string tag)
    {
        // Only ComboBoxItem entries are checked, and the first item whose tag matches is selected.
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                // When no tag matches, the current selection stays as it was.
                return;
            }
        }
    }

    /// <summary>
    /// Returns null when nothing is selected, when the selected item is not a ComboBoxItem, or when
    /// it has no tag.
    /// </summary>
    private static string? SelectedTag(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString();

    private void SetSelectedButton(Button button, bool selected)
    {
        if (selected)
        {
            button.Background = (System.Windows.Media.Brush)FindResource("AccentBrush");
            button.BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush");
            button.Foreground = System.Windows.Media.Brushes.White;
            button.FontWeight = System.Windows.FontWeights.SemiBold;
        }
        else
        {
            // Clearing the local values lets the style's brushes apply again.
            button.ClearValue(Button.BackgroundProperty);
            button.ClearValue(Button.BorderBrushProperty);
            button.ClearValue(Button.ForegroundProperty);
            // The font weight is set to Normal rather than cleared, so a style's font weight does
            // not come back.
            button.FontWeight = System.Windows.FontWeights.Normal;
        }
    }

    /// <summary>
    /// Any mode that matches none of the four cases is labelled "Virtual Controller".
    /// </summary>
    private static string ModeLabel(string mode) => NormalizeOutputMode(mode) switch
    {
        "remote_play" => "Remote Play",
        "titan2" => "Titan 2",
        "makcu_ps5" => "MAKCU (PS5)",
        "makcu_xbox" => "MAKCU (Xbox)",
        _ => "Virtual Controller"
    };
}
