/*
 * Persists the desktop UI settings as JSON in the roaming application-data folder and upgrades
 * older data while loading. Load reads the file and notes which theme properties it names
 * explicitly, then deserializes it. It provisions the audio defaults once, fills still-missing
 * theme values from the SHARED_SETTINGS section of the INI file, stamps the storage version, and
 * calls Save when anything changed or no file existed. Read and write failures fall back to
 * defaults or are ignored, so Load always returns an object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using DilemmaDesktop.Models;

namespace DilemmaDesktop.Services;

public static class UiSettingsStore
{
    // Theme values used to live in settings.ini. Missing theme values are still
    // filled from there, but values saved in the JSON file always win.
    private const int CurrentThemeStorageVersion = 2;

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dilemma");
    private static readonly string PathName = System.IO.Path.Combine(Folder, "desktop_ui.json");
    private static readonly string LegacySettingsPath = System.IO.Path.Combine(Folder, "settings.ini");

    /// <summary>
    /// Theme properties whose presence in the JSON blocks legacy migration. DetectionBoxColor is
    /// tracked here but has no legacy key, so it is never filled from the INI file.
    /// </summary>
    private static readonly string[] ThemePropertyNames =
    [
        nameof(UiSettings.Accent),
        nameof(UiSettings.Appearance),
        nameof(UiSettings.CustomGradientColor1),
        nameof(UiSettings.CustomGradientColor2),
        nameof(UiSettings.CustomGradientDirection),
        nameof(UiSettings.CustomPanelBackground),
        nameof(UiSettings.DetectionBoxColor),
    ];

    /// <summary>
    /// ReadLegacySharedSettings keeps only these INI keys, matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> LegacyThemeKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "dashboard_theme",
            "dashboard_appearance",
            "dashboard_gradient_color_1",
            "dashboard_gradient_color_2",
            "dashboard_gradient_direction",
            "dashboard_custom_panel_background",
        };

    public static UiSettings Load()
    {
        UiSettings loaded = new();
        // Deserialization cannot tell a missing property from a default one, so the raw JSON is
        // scanned first to record which theme properties the file actually contains.
        var savedThemeProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool fileExists = false;
        bool hasThemeStorageVersion = false;
        try
        {
            if (File.Exists(PathName))
            {
                string json = File.ReadAllText(PathName);
                using (var document = JsonDocument.Parse(json))
                {
                    if (document.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (JsonProperty property in document.RootElement.EnumerateObject())
                        {
                            if (Array.Exists(
                                    ThemePropertyNames,
                                    name => string.Equals(name, property.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                savedThemeProperties.Add(property.Name);
                            }

                            if (string.Equals(property.Name, nameof(UiSettings.ThemeStorageVersion), StringComparison.OrdinalIgnoreCase))
                            {
                                hasThemeStorageVersion = true;
                            }
                        }
                    }
                }

                loaded = JsonSerializer.Deserialize<UiSettings>(json) ?? new UiSettings();
                fileExists = true;
            }
        }
        catch
        {
            // A read, parse or deserialize failure restarts from defaults and forgets the saved
            // names, so every theme value can be migrated. Because fileExists stays false, the
            // defaults are then written over the unreadable file.
            loaded = new UiSettings();
            savedThemeProperties.Clear();
        }

        // One-time provisioning of audio-capture defaults (audio OFF); once
        // provisioned, the user's choice is kept.
        bool audioDefaultsProvisioned = loaded.ClipAudioPreferencesVersion < 1;
        if (audioDefaultsProvisioned)
        {
            loaded.ClipIncludeDesktopAudio = false;
            loaded.ClipIncludeCaptureAudio = false;
            loaded.ClipAudioPreferencesVersion = 1;
        }

        // Migrate theme values that used to live in settings.ini. Only missing
        // properties are filled, so values saved in the JSON file are kept.
        bool changed = MigrateMissingLegacyThemeValues(loaded, savedThemeProperties) || audioDefaultsProvisioned;
        // A missing key counts as outdated whatever value was deserialized, so such a file is
        // rewritten once with the version stamped.
        if (!hasThemeStorageVersion || loaded.ThemeStorageVersion != CurrentThemeStorageVersion)
        {
            loaded.ThemeStorageVersion = CurrentThemeStorageVersion;
            changed = true;
        }

        // A failed write still returns the loaded values, and the same upgrade is attempted again
        // on the next Load.
        if (changed || !fileExists)
        {
            try
            {
                Save(loaded);
            }
            catch
            {
                // Ignore persistence failures.
            }
        }

        return loaded;
    }

    public static void Save(UiSettings settings)
    {
        // The version is stamped on the caller's own object, so the caller sees
        // ThemeStorageVersion change as a side effect.
        settings.ThemeStorageVersion = CurrentThemeStorageVersion;
        // Creating the folder first lets the first save succeed on a fresh profile.
        Directory.CreateDirectory(Folder);
        string json = JsonSerializer.Serialize(
            settings,
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(PathName, json);
    }

    private static bool MigrateMissingLegacyThemeValues(
        UiSettings settings,
        IReadOnlySet<string> savedThemeProperties)
    {
        Dictionary<string, string>? legacy = null;
        try
        {
            legacy = ReadLegacySharedSettings();
        }
        catch
        {
            // A failed legacy migration is ignored.
        }

        // A missing INI file, an unreadable one, or one with no known theme keys all return false,
        // so nothing counts as changed.
        if (legacy == null || legacy.Count == 0)
        {
            return false;
        }

        // The non-short-circuit | runs every TrySetIfMissing; with ||, copying Accent would skip
        // Appearance and the rest. The result is true if at least one value was copied.
        return TrySetIfMissing(nameof(UiSettings.Accent), "dashboard_theme", v => settings.Accent = v)
            | TrySetIfMissing(nameof(UiSettings.Appearance), "dashboard_appearance", v => settings.Appearance = v)
            | TrySetIfMissing(nameof(UiSettings.CustomGradientColor1), "dashboard_gradient_color_1", v => settings.CustomGradientColor1 = v)
            | TrySetIfMissing(nameof(UiSettings.CustomGradientColor2), "dashboard_gradient_color_2", v => settings.CustomGradientColor2 = v)
            | TrySetIfMissing(nameof(UiSettings.CustomGradientDirection), "dashboard_gradient_direction", v => settings.CustomGradientDirection = v)
            | TrySetIfMissing(nameof(UiSettings.CustomPanelBackground), "dashboard_custom_panel_background", v => settings.CustomPanelBackground = v);

        bool TrySetIfMissing(string propertyName, string legacyKey, Action<string> setter)
        {
            if (savedThemeProperties.Contains(propertyName))
            {
                // The value was saved explicitly in the JSON file.
                return false;
            }

            // A blank legacy value leaves the setting at its deserialized or default value.
            if (!legacy.TryGetValue(legacyKey, out string? value) || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            setter(value.Trim());
            return true;
        }
    }

    private static Dictionary<string, string> ReadLegacySharedSettings()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(LegacySettingsPath))
        {
            return values;
        }

        bool inSharedSettings = false;
        // This is a minimal line-based INI reader that only counts key=value lines inside
        // [SHARED_SETTINGS]. The flag resets at every other section header, so keys in later
        // sections are ignored.
        foreach (string raw in File.ReadLines(LegacySettingsPath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                string section = line[1..^1].Trim();
                inSharedSettings = string.Equals(section, "SHARED_SETTINGS", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inSharedSettings)
            {
                continue;
            }

            int equals = line.IndexOf('=');
            // A line without '=' or starting with '=' has no key and is skipped.
            if (equals <= 0)
            {
                continue;
            }

            string key = line[..equals].Trim();
            if (!LegacyThemeKeys.Contains(key))
            {
                continue;
            }

            // The value is everything after the first '=', so 'dashboard_theme = a=b ' yields
            // 'a=b'. A repeated key keeps its last value.
            values[key] = line[(equals + 1)..].Trim();
        }

        return values;
    }
}
