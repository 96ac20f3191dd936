using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using DilemmaDesktop.Models;
using DilemmaDesktop.NativeRuntime.Utilities;

namespace DilemmaDesktop.NativeRuntime.Settings;

/// <summary>
/// The runtime settings file: catalogue keys (other than the syncer's) are kept per build, every
/// other key is global, and syncer keys live in SyncerSettingsStore. Only values that were saved are
/// stored; a missing key reads as its catalogue default.
/// </summary>
public sealed class RuntimeSettingsStore
{
    public const int BuildCount = 5;
    private readonly string _path;
    private readonly object _gate = new();
    private readonly JsonObject _root;
    private readonly SyncerSettingsStore _syncer;

    public RuntimeSettingsStore(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        _path = Path.Combine(dataDirectory, "runtime_settings.json");
        _syncer = new SyncerSettingsStore(dataDirectory);
        _root = Load();
    }

    public int ActiveBuild
    {
        get { lock (_gate) return ClampBuild(_root["build_number"]?.GetValue<int>() ?? 1); }
    }

    /// <summary>The syncer's settings, which the syncer worker reads when it starts.</summary>
    public SyncerSettingsStore Syncer => _syncer;

    public static bool IsBuildKey(string key) => !SyncerSettingsStore.IsSyncerKey(key) && SettingCatalog.All.Any(d => d.Key == key);

    /// <summary>The active build's values (defaults filled in), the global keys, the syncer keys and build_number.</summary>
    public JsonObject Flat()
    {
        lock (_gate)
        {
            var buildNumber = ActiveBuild;
            var flat = new JsonObject();
            foreach (var definition in SettingCatalog.All.Where(d => IsBuildKey(d.Key)))
                flat[definition.Key] = Build(buildNumber)[definition.Key]?.DeepClone() ?? JsonSerializer.SerializeToNode(definition.Default);
            foreach (var (key, value) in Global())
                flat[key] = value?.DeepClone();
            foreach (var (key, value) in _syncer.Snapshot())
                flat[key] = JsonSerializer.SerializeToNode(value);
            flat["build_number"] = buildNumber;
            return flat;
        }
    }

    /// <summary>
    /// build_number is applied first, so the other keys of the same patch land in the new build.
    /// </summary>
    public JsonObject Save(IReadOnlyDictionary<string, object?> patch)
    {
        lock (_gate)
        {
            if (patch.TryGetValue("build_number", out var number))
                _root["build_number"] = ClampBuild(Convert.ToInt32(number is JsonElement e ? e.GetDouble() : number, System.Globalization.CultureInfo.InvariantCulture));
            var syncerPatch = new Dictionary<string, object>();
            var build = Build(ActiveBuild);
            foreach (var (key, value) in patch)
            {
                if (key == "build_number")
                    continue;
                if (SyncerSettingsStore.IsSyncerKey(key))
                    syncerPatch[key] = value is JsonElement element ? element.ToString() : value!;
                else if (IsBuildKey(key))
                    build[key] = JsonSerializer.SerializeToNode(value);
                else
                    Global()[key] = JsonSerializer.SerializeToNode(value);
            }
            if (syncerPatch.Count > 0)
                _syncer.Save(syncerPatch);
            Persist();
            return Flat();
        }
    }

    /// <summary>
    /// scope is a reset scope of ResetScopeForSection ("build" is the Dribble Moves section); a null
    /// build means the active one.
    /// </summary>
    public JsonObject Reset(string scope, int? buildNumber)
    {
        var section = scope switch
        {
            "timing" => "Timing",
            "timing_modifiers" => "Timing Modifiers",
            "shooting" => "Shooting",
            "controller_behavior" => "Controller Behavior",
            "no_meter" => "No Meter",
            "meter" => "Meter",
            "build" => "Dribble Moves",
            "quick_stop" => "Quick Stop",
            "syncer" => "Syncer",
            _ => throw new ArgumentException($"Unknown settings scope '{scope}'.", nameof(scope))
        };
        lock (_gate)
        {
            if (section == "Syncer")
                _syncer.Reset();
            var build = Build(ClampBuild(buildNumber ?? ActiveBuild));
            foreach (var definition in SettingCatalog.All.Where(d => d.Section == section))
                build.Remove(definition.Key);
            Persist();
            return Flat();
        }
    }

    private static int ClampBuild(int number) => Math.Clamp(number, 1, BuildCount);

    private JsonObject Global() => Child(_root, "global");

    private JsonObject Build(int number) => Child(Child(_root, "builds"), number.ToString(System.Globalization.CultureInfo.InvariantCulture));

    private static JsonObject Child(JsonObject parent, string name)
    {
        if (parent[name] is JsonObject child)
            return child;
        child = new JsonObject();
        parent[name] = child;
        return child;
    }

    private JsonObject Load()
    {
        try
        {
            if (File.Exists(_path) && JsonNode.Parse(File.ReadAllText(_path)) is JsonObject root)
                return root;
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
        {
            // A corrupt file starts over from defaults.
        }
        return new JsonObject();
    }

    private void Persist()
    {
        AtomicFile.WriteAllText(_path, _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
