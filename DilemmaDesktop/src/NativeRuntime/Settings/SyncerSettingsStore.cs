/*
 * Keeps a fixed set of syncer settings in memory and mirrors them to a JSON file in the app data
 * directory. The constructor loads the file over the defaults, and Save merges a patch of known
 * keys after coercing each value to its default's type. Both Save and Reset then write the whole
 * map and return a copy. All access to the map goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using DilemmaDesktop.NativeRuntime.Utilities;
namespace DilemmaDesktop.NativeRuntime.Settings;
public sealed class SyncerSettingsStore
{
    /// <summary>
    /// Doubles as the key whitelist and type map: Normalize coerces by the default's runtime type,
    /// so changing 1200 to 1200.0 changes how that key parses.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, object> Defaults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
    {
        ["syncer_mode"] = "legacy",
        ["syncer_use_advanced_options"] = false,
        ["syncer_legacy_threshold"] = 3.0,
        ["syncer_legacy_ceiling"] = 12.0,
        ["syncer_legacy_shape_seconds"] = 2.0,
        ["syncer_legacy_min_gap_ms"] = 3.0,
        ["syncer_marc_delay_ms"] = 10.5,
        ["syncer_marc_tick_ms"] = 33.3,
        ["syncer_marc_disc_limit"] = 1200,
        ["syncer_marc_delay_enabled"] = true,
        ["syncer_marc_buffer_enabled"] = true,
        ["syncer_marc_auto"] = true,
        ["syncer_marc_size_disc"] = true
    };

    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, object> _state;

    public SyncerSettingsStore(string appDataDirectory)
    {
        _path = Path.Combine(appDataDirectory, "syncer_settings.json");
        _state = Load();
    }

    public IReadOnlyDictionary<string, object> Snapshot()
    {
        // Callers get a copy, so they cannot change _state outside the lock; Save and Reset call
        // this while already holding the lock, which Monitor allows.
        lock (_gate) return new Dictionary<string, object>(_state, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyDictionary<string, object> Save(IReadOnlyDictionary<string, object> patch)
    {
        lock (_gate)
        {
            foreach (var (key, value) in patch)
            {
                // Unknown keys are dropped silently rather than rejected.
                if (Defaults.ContainsKey(key))
                    _state[key] = Normalize(key, value);
            }
            Persist();
            return Snapshot();
        }
    }

    public IReadOnlyDictionary<string, object> Reset()
    {
        lock (_gate)
        {
            _state = new Dictionary<string, object>(Defaults, StringComparer.OrdinalIgnoreCase);
            Persist();
            return Snapshot();
        }
    }

    public static bool IsSyncerKey(string key) => Defaults.ContainsKey(key);

    private Dictionary<string, object> Load()
    {
        var merged = new Dictionary<string, object>(Defaults, StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(_path)) return merged;
            using var doc = JsonDocument.Parse(File.ReadAllText(_path));
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (!Defaults.ContainsKey(prop.Name))
                    continue;
                // Integral numbers load as int and others as double; null, array or object values
                // keep the previous value. Apart from syncer_mode, loaded values keep their JSON
                // type, so 3 stays int for a double default.
                merged[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => prop.Value.TryGetInt32(out var i) ? (object)i : prop.Value.GetDouble(),
                    JsonValueKind.String => prop.Value.GetString(),
                    _ => merged[prop.Name]
                };
            }
        }
        catch
        {
            // Ignore corrupt settings and retain defaults.
        }
        // Runs outside the try, so the mode is coerced even when parsing failed.
        merged["syncer_mode"] = Normalize("syncer_mode", merged["syncer_mode"]);
        return merged;
    }

    private object Normalize(string key, object? value)
    {
        if (key == "syncer_mode")
        {
            var mode = Convert.ToString(value)?.Trim().ToLowerInvariant();
            // " Both " becomes "marc"; null, empty or unknown text becomes "legacy".
            return mode is "marc" or "both" ? "marc" : "legacy";
        }

        if (Defaults[key] is bool)
            return value is bool b ? b : Convert.ToString(value)?.Trim().ToLowerInvariant() is "1" or "true" or "yes" or "on";

        if (Defaults[key] is int)
            return int.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out var i) ? i : Defaults[key];

        if (Defaults[key] is double)
            return double.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : Defaults[key];

        return value!;
    }

    private void Persist()
    {
        AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));
    }
}
