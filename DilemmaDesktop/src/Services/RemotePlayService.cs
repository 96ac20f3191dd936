/*
 * Starts a helper host process, connects to the loopback port it reports on standard output, and
 * exchanges newline-delimited JSON with it. Requests go out one at a time through RequestAsync. A
 * background read loop hands each non-event reply to the single pending request and handles audio
 * and session-closed events. Console, account and registration results are merged into an
 * in-memory State, which is rewritten to the per-user JSON file after each change. Decoded audio
 * is published to RemotePlayPcmBus and, while sound is on, played through an output player that is
 * built lazily.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DilemmaRemotePlayHost;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DilemmaDesktop.Services;

/// <summary>
/// The desktop's side of Remote Play. The host program (RemotePlay\DilemmaRemotePlayHost.exe in
/// the install folder) finds consoles, signs PSN accounts in, registers and streams; this class
/// starts it, talks to it over loopback, keeps the known consoles, accounts and selection in
/// remote_play.json in the per-user Dilemma folder, and plays the session's sound.
/// Protocol: one JSON object per line. Each request {"cmd": ...} gets {"ok": true, ...} or
/// {"ok": false, "error": ...}; during a session the host also sends {"event": "audio", "rate",
/// "channels", "pcm" (base64 16-bit PCM)} and {"event": "session_closed", "reason"}.
/// </summary>
public sealed class RemotePlayService
{
    private const string HostFolder = "RemotePlay";
    private const string HostFile = "DilemmaRemotePlayHost.exe";
    private const string CoreFile = "RemotePlayCore.dll";

    /// <summary>
    /// Per-user data root that holds both the state file and the host's --data folder. Field
    /// initializers run before the constructor, so StatePath already works there.
    /// </summary>
    private readonly string _dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dilemma");
    /// <summary>
    /// Allows one request in flight, because replies carry no id and the read loop hands any reply
    /// to whatever _pending holds.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    private readonly object _writeGate = new();
    private readonly State _state;
    private string _projectRoot = AppContext.BaseDirectory;
    private Process? _host;
    private TcpClient? _client;
    private StreamWriter? _writer;
    /// <summary>
    /// The request awaiting its reply. RequestAsync sets and clears it; the read loop completes or
    /// fails it.
    /// </summary>
    private TaskCompletionSource<JsonElement>? _pending;
    /// <summary>
    /// Read on the read loop's thread as well as by callers.
    /// </summary>
    private volatile bool _connected;
    private volatile bool _soundEnabled;
    private string _soundDeviceId = "default";
    private WasapiPlayer? _player;
    private BufferedWaveProvider? _playerBuffer;
    private VolumeSampleProvider? _playerVolume;
    /// <summary>
    /// Set after a playback failure so later chunks skip local sound until SetPlayback clears it.
    /// </summary>
    private bool _playerFailed;

    public RemotePlayService()
    {
        try
        {
            _state = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State();
        }
        catch
        {
            // A missing or damaged file starts with nothing known.
            _state = new State();
        }
    }

    /// <summary>
    /// Returns a new list on each call, so callers cannot add to or remove from the stored one.
    /// </summary>
    public IReadOnlyList<RemotePlayConsoleInfo> KnownConsoles => _state.Consoles.ToList();
    public IReadOnlyList<RemotePlayAccountInfo> Accounts => _state.Accounts.ToList();
    public string SelectedConsoleId => _state.SelectedConsoleId;
    public string SelectedAccountId => _state.SelectedAccountId;
    public bool IsConnected => _connected;
    /// <summary>
    /// Holds Connecting…, Connected, Disconnected, or a closed or lost message set by SessionEnded.
    /// </summary>
    public string ConnectionStatus { get; private set; } = "Disconnected";

    private string StatePath => Path.Combine(_dataFolder, "remote_play.json");

    /// <summary>
    /// Checks only that the executable exists under projectRoot's RemotePlay folder.
    /// </summary>
    public bool IsHostAvailable(string projectRoot) => File.Exists(HostPath(projectRoot));

    /// <summary>The streaming core that the host loads sits beside it.</summary>
    public bool IsEngineAvailable(string projectRoot) =>
        IsHostAvailable(projectRoot) && File.Exists(Path.Combine(projectRoot, HostFolder, CoreFile));

    public static List<AudioDeviceInfo> EnumerateOutputDevices() => EnumerateDevices(DataFlow.Render, "Default Windows Output");

    public static List<AudioDeviceInfo> EnumerateInputDevices() => EnumerateDevices(DataFlow.Capture, "Default Windows Input");

    /// <summary>A null argument keeps what is remembered; an empty one clears it.</summary>
    public void RememberSelection(string? platform, string? consoleId, string? accountId)
    {
        _state.Platform = platform ?? _state.Platform;
        _state.SelectedConsoleId = consoleId ?? _state.SelectedConsoleId;
        _state.SelectedAccountId = accountId ?? _state.SelectedAccountId;
        // Saves on every call, even when all three arguments are null.
        SaveState();
    }

    public async Task EnsureHostRunningAsync(string projectRoot)
    {
        _projectRoot = projectRoot;
        // An existing host is reused only while its process is alive and the socket still reports
        // connected.
        if (_host is { HasExited: false } && _client is { Connected: true })
        {
            return;
        }

        // Clears a dead process or dropped socket, and ends any session, before a new host starts.
        await StopHostAsync();
        string path = HostPath(projectRoot);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The Remote Play host is not installed: " + path, path);
        }

        // Standard output is redirected so that the port line can be read.
        var start = new ProcessStartInfo { FileName = path, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        start.ArgumentList.Add("--data");
        start.ArgumentList.Add(Path.Combine(_dataFolder, "RemotePlayHost"));
        var host = Process.Start(start) ?? throw new InvalidOperationException("The Remote Play host did not start.");
        _host = host;
        // The host's first line names the loopback port it listens on; later lines are only drained.
        var ready = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Reads standard output until it ends. The line 'LISTENING 51234' gives port 51234, since
        // the prefix is 10 characters long; TrySetResult keeps only the first port. When output
        // ends, the exception fails startup only if no port was seen.
        _ = Task.Run(async () =>
        {
            while (await host.StandardOutput.ReadLineAsync() is { } line)
            {
                if (line.StartsWith("LISTENING ", StringComparison.Ordinal) && int.TryParse(line[10..], out int listening))
                {
                    ready.TrySetResult(listening);
                }
            }
            ready.TrySetException(new InvalidOperationException("The Remote Play host exited while starting."));
        });
        int port;
        try
        {
            // A host that exits first surfaces here as the reader's InvalidOperationException;
            // only the timeout is caught.
            port = await ready.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }
        catch (TimeoutException)
        {
            // Kill(true) ends the whole process tree. _host still points at this process, so the
            // next call goes through StopHostAsync.
            try { host.Kill(true); } catch { }
            throw new TimeoutException("The Remote Play host did not answer within 15 seconds.");
        }

        var client = new TcpClient();
        await client.ConnectAsync(System.Net.IPAddress.Loopback, port);
        _client = client;
        // The encoding writes no BOM, so the host's first line starts with the JSON. AutoFlush
        // sends each request line as soon as it is written.
        _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        // Each client gets its own read loop, which compares itself with _client at the end.
        _ = Task.Run(() => ReadLoopAsync(client));
    }

    public async Task StopHostAsync()
    {
        var host = _host;
        var client = _client;
        // A shutdown request is tried only on a live connection, with 3 s allowed and any failure
        // ignored.
        if (host is { HasExited: false } && client is { Connected: true })
        {
            try { await RequestAsync(new() { ["cmd"] = "shutdown" }, TimeSpan.FromSeconds(3)); } catch { }
        }
        // The fields are cleared before the client is disposed, so the old read loop sees _client
        // changed and leaves the writer and status alone.
        _host = null;
        _client = null;
        _writer = null;
        client?.Dispose();
        SessionEnded("Disconnected");
        if (host != null)
        {
            try
            {
                // Gives the host 3 s to exit on its own, then kills it and its children.
                if (!host.WaitForExit(3000))
                {
                    host.Kill(true);
                }
            }
            catch
            {
                // Already gone.
            }
            host.Dispose();
        }
    }

    /// <summary>Asks the host to look for consoles and merges what it finds into the known ones.</summary>
    public async Task DiscoverPlayStationAsync()
    {
        // Uses the root from the last EnsureHostRunningAsync call, or the program folder if there
        // was none.
        await EnsureHostRunningAsync(_projectRoot);
        var response = await RequestAsync(new() { ["cmd"] = "discover" });
        // Consoles missing from this answer stay known; consoles that were found are updated or
        // added.
        foreach (var console in response.GetProperty("consoles").EnumerateArray())
            Merge(console);
        SaveState();
    }

    /// <summary>Signs a PSN account in through the host.</summary>
    public async Task<RemotePlayAccountInfo> AddAccountAsync(string projectRoot)
    {
        await EnsureHostRunningAsync(projectRoot);
        // Sign-in is allowed five minutes instead of the default 20 s.
        var response = await RequestAsync(new() { ["cmd"] = "sign_in" }, TimeSpan.FromMinutes(5));
        var json = response.GetProperty("account");
        var account = new RemotePlayAccountInfo
        {
            Id = json.GetProperty("id").GetString() ?? string.Empty,
            DisplayName = json.GetProperty("display_name").GetString() ?? "PlayStation Account",
            PsnAccountId = json.GetProperty("psn_account_id").GetString() ?? string.Empty,
        };
        // Ids are compared ordinally. Removing first keeps an account that signs in again from
        // being listed twice; it moves to the end and becomes selected.
        _state.Accounts.RemoveAll(a => a.Id == account.Id);
        _state.Accounts.Add(account);
        _state.SelectedAccountId = account.Id;
        SaveState();
        return account;
    }

    public async Task RemoveAccountAsync(string projectRoot, string accountId)
    {
        await EnsureHostRunningAsync(projectRoot);
        // A refusal throws here, before any local change, so stored lists change only after the
        // host agrees.
        await RequestAsync(new() { ["cmd"] = "remove_account", ["account_id"] = accountId });
        _state.Accounts.RemoveAll(a => a.Id == accountId);
        // Removes this account from the registrations of every console, not only the selected one.
        foreach (var console in _state.Consoles)
            SetRegistered(console, accountId, false);
        if (_state.SelectedAccountId == accountId)
        {
            _state.SelectedAccountId = string.Empty;
        }

        SaveState();
    }

    public async Task<RemotePlayConsoleInfo> RegisterConsoleAsync(string projectRoot, RemotePlayConsoleInfo console, RemotePlayAccountInfo account)
    {
        await EnsureHostRunningAsync(projectRoot);
        var response = await RequestAsync(ConsoleRequest("register", console, account));
        // Returns the stored console instance updated from the host's answer, not the caller's
        // argument.
        var registered = Merge(response.GetProperty("console"));
        SaveState();
        return registered;
    }

    public async Task RemoveRegistrationAsync(string projectRoot, RemotePlayConsoleInfo console, RemotePlayAccountInfo account)
    {
        await EnsureHostRunningAsync(projectRoot);
        await RequestAsync(ConsoleRequest("unregister", console, account));
        // Known finds the stored console by host id, ignoring case. An unknown console falls back
        // to the argument, and its change is then not part of the saved State.
        SetRegistered(Known(console), account.Id, false);
        SaveState();
    }

    /// <summary>Takes the host's word on whether this account is registered with this console.</summary>
    public async Task SyncRegistrationStateAsync(string projectRoot, RemotePlayConsoleInfo console, RemotePlayAccountInfo account)
    {
        await EnsureHostRunningAsync(projectRoot);
        var response = await RequestAsync(ConsoleRequest("registration_status", console, account));
        // The host's flag decides whether the account is appended as current or removed.
        SetRegistered(Known(console), account.Id, response.GetProperty("registered").GetBoolean());
        SaveState();
    }

    public async Task ConnectAsync(string projectRoot, RemotePlayConsoleInfo console, RemotePlayAccountInfo account, bool soundEnabled, AudioDeviceInfo? soundDevice, bool micEnabled, AudioDeviceInfo? micDevice)
    {
        await EnsureHostRunningAsync(projectRoot);
        // Status reads Connecting… during the request, which may take up to 30 s, and goes back to
        // Disconnected if the request fails.
        ConnectionStatus = "Connecting…";
        var request = ConsoleRequest("connect", console, account);
        // Microphone settings go to the host; sound stays local.
        request["mic"] = micEnabled;
        request["mic_device"] = micDevice?.Id ?? "default";
        try
        {
            await RequestAsync(request, TimeSpan.FromSeconds(30));
        }
        catch
        {
            ConnectionStatus = "Disconnected";
            throw;
        }
        // Local playback is set up only after the host accepts, and then the session counts as
        // connected.
        SetPlayback(soundEnabled, soundDevice);
        _connected = true;
        ConnectionStatus = "Connected";
        // A null platform keeps the remembered one; this console and account become the saved
        // selection.
        RememberSelection(null, console.HostId, account.Id);
    }

    public async Task DisconnectAsync()
    {
        // Sends disconnect only while a session is up on a live socket.
        if (_connected && _client is { Connected: true })
        {
            await RequestAsync(new() { ["cmd"] = "disconnect" });
        }

        SessionEnded("Disconnected");
    }

    /// <summary>
    /// Sound plays here, so only the microphone goes to the host; the host answers with the
    /// microphone settings it now holds.
    /// </summary>
    public async Task<JsonElement> UpdateAudioSettingsAsync(bool soundEnabled, AudioDeviceInfo? soundDevice, bool micEnabled, AudioDeviceInfo? micDevice)
    {
        // Applied locally first, so the playback change holds even if the host then refuses the
        // microphone update.
        SetPlayback(soundEnabled, soundDevice);
        return await RequestAsync(new() { ["cmd"] = "audio_settings", ["mic"] = micEnabled, ["mic_device"] = micDevice?.Id ?? "default" });
    }

    private static string HostPath(string projectRoot) => Path.Combine(projectRoot, HostFolder, HostFile);

    private static List<AudioDeviceInfo> EnumerateDevices(DataFlow flow, string defaultName)
    {
        // The first entry always has id default. OnAudio reads it as the default render endpoint,
        // and it goes to the host unchanged as the microphone device.
        var devices = new List<AudioDeviceInfo> { new("default", defaultName) };
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            devices.AddRange(enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active).Select(d => new AudioDeviceInfo(d.ID, d.FriendlyName)));
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or System.Runtime.InteropServices.COMException or TypeInitializationException or DllNotFoundException)
        {
            // Without Windows audio only the default entries are offered.
        }
        return devices;
    }

    /// <summary>
    /// A mutable dictionary, so ConnectAsync can add microphone fields before the request is sent.
    /// </summary>
    private static Dictionary<string, object?> ConsoleRequest(string command, RemotePlayConsoleInfo console, RemotePlayAccountInfo account) => new()
    {
        ["cmd"] = command,
        ["host_id"] = console.HostId,
        ["ip"] = console.IpAddress,
        ["account_id"] = account.Id,
    };

    private async Task<JsonElement> RequestAsync(Dictionary<string, object?> request, TimeSpan? timeout = null)
    {
        await _requestGate.WaitAsync();
        try
        {
            // Checked after the gate, so a request that waited while the connection dropped fails
            // here, because the read loop has cleared the writer.
            var writer = _writer ?? throw new InvalidOperationException("The Remote Play host is not running.");
            // Continuations run asynchronously, so the read loop's thread does not run the
            // caller's code when it completes the reply.
            var pending = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending = pending;
            lock (_writeGate)
                writer.WriteLine(JsonSerializer.Serialize(request));
            // The default timeout is 20 s; expiry throws TimeoutException out of this method.
            var response = await pending.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(20));
            if (!response.GetProperty("ok").GetBoolean())
            {
                // An ok:false reply becomes an exception carrying the host's error text, or a
                // generic message when there is none.
                throw new InvalidOperationException(response.TryGetProperty("error", out var error) ? error.GetString() : "The Remote Play host refused the request.");
            }

            return response;
        }
        finally
        {
            // Cleared on every exit, including timeouts and refusals.
            _pending = null;
            _requestGate.Release();
        }
    }

    private async Task ReadLoopAsync(TcpClient client)
    {
        try
        {
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            while (await reader.ReadLineAsync() is { } line)
            {
                // Clone detaches the element from the parsed document, so it stays valid after
                // this iteration.
                var message = JsonDocument.Parse(line).RootElement.Clone();
                if (!message.TryGetProperty("event", out var kind))
                {
                    // Lines without an event are replies and go to the request in flight; they are
                    // dropped when none is pending.
                    _pending?.TrySetResult(message);
                    continue;
                }
                // Events other than audio and session_closed are ignored.
                if (kind.GetString() == "audio")
                {
                    // Audio is handled on this loop's thread; a null pcm value decodes to an empty
                    // chunk.
                    OnAudio(Convert.FromBase64String(message.GetProperty("pcm").GetString() ?? string.Empty), message.GetProperty("rate").GetInt32(), message.GetProperty("channels").GetInt32());
                }
                else if (kind.GetString() == "session_closed")
                {
                    SessionEnded("Connection closed: " + message.GetProperty("reason").GetString());
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or JsonException)
        {
            // Falls through to the closed-connection handling below.
        }
        // Only the connection that is still current cleans up; a stop or restart has already reset
        // these.
        if (_client == client)
        {
            _writer = null;
            // _connected is read before SessionEnded clears it, so a drop mid-session shows
            // 'Connection lost…' and any other drop shows 'Disconnected'.
            SessionEnded(_connected ? "Connection lost: the Remote Play host stopped" : "Disconnected");
            // Fails a request that is still waiting with IOException, rather than letting it run
            // to its timeout.
            _pending?.TrySetException(new IOException("The Remote Play host closed the connection."));
        }
    }

    private void OnAudio(byte[] pcm, int rate, int channels)
    {
        // Taken on arrival, before playback, and passed on with the chunk.
        long timestamp = Stopwatch.GetTimestamp();
        // Every chunk is published, whether or not local sound is on.
        RemotePlayPcmBus.Publish(pcm, timestamp, rate, channels);
        if (!_soundEnabled || _playerFailed)
        {
            return;
        }

        try
        {
            // The player is built on the first chunk after a stop, using that chunk's rate and
            // channel count and the endpoint that SetPlayback chose.
            if (_player == null)
            {
                using var enumerator = new MMDeviceEnumerator();
                var device = _soundDeviceId == "default"
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : enumerator.GetDevice(_soundDeviceId);
                // Holds at most 400 ms and drops overflow rather than throwing. At 48000 Hz stereo
                // 16-bit that is 192000 bytes/s, so 76800 bytes.
                _playerBuffer = new BufferedWaveProvider(new WaveFormat(rate, 16, channels), TimeSpan.FromMilliseconds(400)) { DiscardOnBufferOverflow = true };
                _playerVolume = new VolumeSampleProvider(_playerBuffer.ToSampleProvider());
                _player = new WasapiPlayerBuilder().WithDevice(device).WithSharedMode().WithLatency(40).Build();
                _player.Init(_playerVolume);
                _player.Play();
            }
            // Gain is read from the bus on each chunk, clamped to 0..1, so a volume change applies
            // from the next chunk.
            _playerVolume!.Volume = Math.Clamp(RemotePlayPcmBus.PlaybackGain, 0f, 1f);
            _playerBuffer!.AddSamples(pcm, 0, pcm.Length);
        }
        catch
        {
            // No usable output: the session goes on without local sound.
            _playerFailed = true;
            // StopPlayer drops the half-built objects, so a later SetPlayback can retry from
            // scratch.
            StopPlayer();
        }
    }

    private void SetPlayback(bool enabled, AudioDeviceInfo? device)
    {
        string id = device?.Id ?? "default";
        // A running player is kept while sound stays on with the same device. Turning sound off or
        // switching device stops it, and the next chunk builds a new one.
        if (!enabled || id != _soundDeviceId)
        {
            StopPlayer();
        }

        _soundDeviceId = id;
        _soundEnabled = enabled;
        // Clearing the failure flag lets a new setting retry playback.
        _playerFailed = false;
    }

    private void StopPlayer()
    {
        // Fields are cleared before disposal, so a later chunk rebuilds rather than using a
        // disposed player; disposal errors are ignored.
        var player = _player;
        _player = null;
        _playerBuffer = null;
        _playerVolume = null;
        try { player?.Dispose(); } catch { }
    }

    /// <summary>
    /// Shared end of a session for stop, disconnect and host close. Sound stays off until
    /// SetPlayback turns it back on.
    /// </summary>
    private void SessionEnded(string status)
    {
        _connected = false;
        _soundEnabled = false;
        StopPlayer();
        ConnectionStatus = status;
    }

    private RemotePlayConsoleInfo Known(RemotePlayConsoleInfo console) =>
        _state.Consoles.FirstOrDefault(c => string.Equals(c.HostId, console.HostId, StringComparison.OrdinalIgnoreCase)) ?? console;

    /// <summary>Updates (or adds) the known console with the host's description of it.</summary>
    private RemotePlayConsoleInfo Merge(JsonElement json)
    {
        // A null host id becomes empty and is matched like any other id.
        string hostId = json.GetProperty("host_id").GetString() ?? string.Empty;
        var console = _state.Consoles.FirstOrDefault(c => string.Equals(c.HostId, hostId, StringComparison.OrdinalIgnoreCase));
        if (console == null)
        {
            console = new RemotePlayConsoleInfo { HostId = hostId };
            _state.Consoles.Add(console);
        }
        // The name keeps its previous value when the host sends null; the other text fields fall
        // back to empty or Unknown.
        console.Name = json.GetProperty("name").GetString() ?? console.Name;
        console.IpAddress = json.GetProperty("ip").GetString() ?? string.Empty;
        console.State = json.GetProperty("state").GetString() ?? "Unknown";
        console.DeviceProtocolVersion = json.GetProperty("protocol").GetString() ?? string.Empty;
        console.RequestPort = json.GetProperty("request_port").GetInt32();
        console.IsPlayStation5 = json.GetProperty("ps5").GetBoolean();
        console.LastSeenUtc = DateTime.UtcNow;
        // The host's list replaces the stored one, and its last entry becomes current: ['a','b']
        // gives 'b' and Registered true, while [] gives empty and false.
        console.RegisteredAccountIds = json.GetProperty("registered_accounts").EnumerateArray().Select(a => a.GetString() ?? string.Empty).ToList();
        console.RegisteredAccountId = console.RegisteredAccountIds.LastOrDefault() ?? string.Empty;
        console.Registered = console.RegisteredAccountIds.Count > 0;
        return console;
    }

    private static void SetRegistered(RemotePlayConsoleInfo console, string accountId, bool registered)
    {
        // Every case-insensitive match is removed first, so an id is never listed twice.
        // Registering 'a' on ['a','b'] gives ['b','a'] with current 'a'. Unregistering current 'b'
        // from ['a','b'] leaves ['a'] with current empty.
        console.RegisteredAccountIds.RemoveAll(id => string.Equals(id, accountId, StringComparison.OrdinalIgnoreCase));
        if (string.Equals(console.RegisteredAccountId, accountId, StringComparison.OrdinalIgnoreCase))
        {
            console.RegisteredAccountId = string.Empty;
        }

        if (registered)
        {
            console.RegisteredAccountIds.Add(accountId);
            console.RegisteredAccountId = accountId;
        }
        console.Registered = console.RegisteredAccountIds.Count > 0;
    }

    /// <summary>
    /// Rewrites the whole file each time; only IOException is swallowed.
    /// </summary>
    private void SaveState()
    {
        try
        {
            Directory.CreateDirectory(_dataFolder);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException)
        {
            // The lists stay in memory; the next save tries again.
        }
    }

    /// <summary>
    /// Public setters let System.Text.Json fill the State on load, and the defaults cover
    /// properties that the file lacks.
    /// </summary>
    private sealed class State
    {
        public List<RemotePlayConsoleInfo> Consoles { get; set; } = [];
        public List<RemotePlayAccountInfo> Accounts { get; set; } = [];
        public string Platform { get; set; } = "playstation";
        public string SelectedConsoleId { get; set; } = string.Empty;
        public string SelectedAccountId { get; set; } = string.Empty;
    }
}
