// SKELETON written by the lead as the contract between the window and the runtime.
// The issue-4 helper replaces every body (and may add private members); the public
// signatures stay unless the lead agrees.
using System.Text.Json;
using DilemmaDesktop.Models;
using DilemmaDesktop.NativeRuntime.Controller;

namespace DilemmaDesktop.NativeRuntime;

public sealed class NativeRuntimeApi : IDisposable
{
    /// <param name="projectRoot">install folder; null = AppContext.BaseDirectory</param>
    /// <param name="dataDirectory">per-user Dilemma folder (settings, runtime log); null = %AppData%\Dilemma</param>
    public NativeRuntimeApi(string? projectRoot = null, string? dataDirectory = null) => throw new NotImplementedException();

    public string ProjectRoot => throw new NotImplementedException();
    /// <summary>The runtime log file that the window tails.</summary>
    public string RuntimeLogPath => throw new NotImplementedException();

    /// <summary>Flat object: the active build's settings plus global keys, with "build_number".</summary>
    public Task<JsonDocument> GetSettingsAsync(CancellationToken ct = default) => throw new NotImplementedException();
    /// <summary>{"active": n, "builds": [{"number": 1, "name": "Build 1"}, ...]}</summary>
    public Task<JsonDocument> GetBuildsAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<JsonDocument> SaveSettingsAsync(IReadOnlyDictionary<string, object?> patch, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<JsonDocument> ResetSettingsAsync(string scope, int? buildNumber) => throw new NotImplementedException();

    public Task<JsonDocument> LaunchAsync() => throw new NotImplementedException();
    public Task<JsonDocument> StopAsync() => throw new NotImplementedException();
    public Task<JsonDocument> GetStatusAsync() => throw new NotImplementedException();

    public Task<JsonDocument> SyncerStartAsync(string mode) => throw new NotImplementedException();
    public Task<JsonDocument> SyncerStopAsync() => throw new NotImplementedException();
    public Task<JsonDocument> GetSyncerStatusAsync() => throw new NotImplementedException();

    public Task<List<RemoteWindow>> GetWindowsAsync() => throw new NotImplementedException();
    public void SetPreviewRefreshRate(int fps) => throw new NotImplementedException();
    public void SetRawClipEnabled(bool enabled) => throw new NotImplementedException();

    /// <summary>Last physical and output states, and whether the physical pad is an Xbox pad, for ControllerVisualizerControl.SetState.</summary>
    public (ControllerState Physical, ControllerState Output, bool IsXbox) GetControllerStates() => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
