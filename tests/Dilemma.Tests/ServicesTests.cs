/*
 * Holds the base class for tests that use the per-user folder, plus three groups of tests.
 * UiSettingsStore merges a legacy settings.ini into desktop_ui.json. RemotePlayService takes the
 * RemotePlay host in the stubs folder through discovery, accounts, registration, a session and
 * teardown. RuntimeLogTail returns only the text appended to a log. ServicesTests and MakcuTests
 * share the Process collection with InstallerTests, so none of them runs while another changes the
 * process environment; RuntimeLogTailTests uses only its own temporary file and stays outside that
 * collection.
 */
using System.Text;
using System.Text.Json;
using DilemmaDesktop.NativeRuntime.Controller;
using DilemmaDesktop.Services;
using DilemmaRemotePlayHost;
using Xunit;

namespace Dilemma.Tests;

/// <summary>
/// Points the per-user folder (ApplicationData: $XDG_CONFIG_HOME on Linux) at one temporary folder
/// for the whole run, since UiSettingsStore reads it once. Each test starts with it empty.
/// </summary>
public abstract class UserFolderTest : IDisposable
{
    /// <summary>
    /// Static, so every test in the run uses the same path; only the folder's contents are reset
    /// per test.
    /// </summary>
    protected static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "dilemma-config-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read at field initialization, before the constructor overwrites it.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    protected UserFolderTest()
    {
        // Clears anything left in the folder, then recreates an empty Dilemma folder under it.
        if (Directory.Exists(ConfigHome))
            Directory.Delete(ConfigHome, true);
        Directory.CreateDirectory(Path.Combine(ConfigHome, "Dilemma"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    protected static string UserFolder => Path.Combine(ConfigHome, "Dilemma");

    /// <summary>The repository's stubs folder, found upwards from the test binaries.</summary>
    protected static string StubsFolder
    {
        get
        {
            // Checks each parent up to the root for stubs/RemotePlay and throws once none is left.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "RemotePlay")))
                    return Path.Combine(dir.FullName, "stubs");
            }
            throw new DirectoryNotFoundException("stubs folder not found");
        }
    }

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        // Removes the whole folder; the next test's constructor creates it again.
        Directory.Delete(ConfigHome, true);
    }
}

[Collection("Process")]
public sealed class ServicesTests : UserFolderTest
{
    [Fact]
    public void UiSettingsStore_FillsMissingThemeValuesFromLegacyIni_KeepsSavedJsonValues()
    {
        // The saved JSON sets Accent and ClipFps but none of the theme values that the ini
        // provides.
        File.WriteAllText(Path.Combine(UserFolder, "desktop_ui.json"), "{ \"Accent\": \"red\", \"ClipFps\": 60 }");
        File.WriteAllLines(Path.Combine(UserFolder, "settings.ini"),
        [
            "dashboard_appearance = black",
            "[OTHER]",
            "dashboard_gradient_color_2 = #222222",
            "[ shared_settings ]",
            "dashboard_theme = blue",
            "dashboard_appearance = light",
            "dashboard_gradient_color_1 = #111111",
            "dashboard_gradient_direction =   ",
        ]);

        var settings = UiSettingsStore.Load();

        Assert.Equal("red", settings.Accent);
        // The later "light" in [ shared_settings ] wins over the "black" above any section, and
        // the section name matches despite its spaces.
        Assert.Equal("light", settings.Appearance);
        Assert.Equal("#111111", settings.CustomGradientColor1);
        // The colour under [OTHER] is not used.
        Assert.Equal("#3A2108", settings.CustomGradientColor2);
        // A blank ini value counts as unset, so the direction is not taken from it.
        Assert.Equal("top_left_bottom_right", settings.CustomGradientDirection);
        Assert.Equal(60, settings.ClipFps);
        using var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(UserFolder, "desktop_ui.json")));
        // Load writes the merged settings back, together with the storage version fields.
        Assert.Equal("light", saved.RootElement.GetProperty("Appearance").GetString());
        Assert.Equal(2, saved.RootElement.GetProperty("ThemeStorageVersion").GetInt32());
        Assert.Equal(1, saved.RootElement.GetProperty("ClipAudioPreferencesVersion").GetInt32());
    }

    [Fact]
    public async Task RemotePlay_DiscoverAddAccountRegisterConnectDisconnect_AgainstHostStandIn()
    {
        var root = StubsFolder;
        var service = new RemotePlayService();
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // AudioDecoded; TrySetResult keeps only the first buffer.
        var audio = new TaskCompletionSource<(int Length, int Rate, int Channels)>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<byte[], long, int, int> onAudio = (pcm, _, rate, channels) => audio.TrySetResult((pcm.Length, rate, channels));
        // AudioDecoded is a static event, so it is unsubscribed in finally whether or not the test
        // passes.
        RemotePlayPcmBus.AudioDecoded += onAudio;
        try
        {
            Assert.True(service.IsEngineAvailable(root));
            await service.EnsureHostRunningAsync(root);
            await service.DiscoverPlayStationAsync();
            var console = Assert.Single(service.KnownConsoles);
            // Discovery finds exactly one console, on the loopback address, not yet registered.
            Assert.Equal("127.0.0.1", console.IpAddress);
            Assert.False(console.Registered);

            var account = await service.AddAccountAsync(root);
            Assert.Equal(account.Id, Assert.Single(service.Accounts).Id);

            // An unregistered console refuses the session.
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.ConnectAsync(root, console, account, false, null, false, null));
            Assert.False(service.IsConnected);

            var registered = await service.RegisterConsoleAsync(root, console, account);
            // RegisterConsoleAsync returns the console with the account's registration, and the
            // connection uses that returned object.
            Assert.True(registered.IsRegisteredFor(account.Id));

            await service.ConnectAsync(root, registered, account, false, null, false, null);
            Assert.True(service.IsConnected);
            // The first decoded buffer must arrive within 10 seconds: 3840 bytes at 48000 Hz, two
            // channels.
            Assert.Equal((3840, 48000, 2), await audio.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            // A microphone change is answered with what the host now holds.
            var mic = await service.UpdateAudioSettingsAsync(false, null, true, new AudioDeviceInfo("mic-2", "Mic 2"));
            Assert.True(mic.GetProperty("mic").GetBoolean());
            Assert.Equal("mic-2", mic.GetProperty("mic_device").GetString());

            // A state sent to the controller port reaches the console, seen once the session ends.
            using var controllerPort = new RemotePlayControllerPort(29743);
            // The third and fourth axes of this state are what the host stores as rx and ry.
            controllerPort.Send(new ControllerState(PadButton.Cross, 0f, 0f, 0.5f, -1f, 0f, 1f));

            await service.DisconnectAsync();
            Assert.False(service.IsConnected);
            Assert.Equal("Disconnected", service.ConnectionStatus);
            using (var hostState = JsonDocument.Parse(File.ReadAllText(Path.Combine(UserFolder, "RemotePlayHost", "host_state.json"))))
            {
                var held = hostState.RootElement.GetProperty("console");
                // The host counted one controller state, and it holds the Cross bit and the rx and
                // ry values that were sent.
                Assert.Equal(1, held.GetProperty("pad_states").GetInt32());
                Assert.Equal((uint)PadButton.Cross, held.GetProperty("pad").GetProperty("buttons").GetUInt32());
                Assert.Equal(0.5, held.GetProperty("pad").GetProperty("rx").GetDouble());
                Assert.Equal(-1.0, held.GetProperty("pad").GetProperty("ry").GetDouble());
            }

            // What was learned survives a restart of the program.
            await service.StopHostAsync();
            // A second instance, created after the host stopped, still knows the registration and
            // the selected account.
            var restarted = new RemotePlayService();
            Assert.True(Assert.Single(restarted.KnownConsoles).IsRegisteredFor(account.Id));
            Assert.Equal(account.Id, restarted.SelectedAccountId);
        }
        finally
        {
            RemotePlayPcmBus.AudioDecoded -= onAudio;
            // Runs even after a failed assert, so the host is not left running.
            await service.StopHostAsync();
        }
    }

    [Fact]
    public async Task RemotePlay_RemovedRegistrationAndAccount_AreForgottenByHostAndService()
    {
        var root = StubsFolder;
        var service = new RemotePlayService();
        try
        {
            await service.EnsureHostRunningAsync(root);
            await service.DiscoverPlayStationAsync();
            var account = await service.AddAccountAsync(root);
            var console = await service.RegisterConsoleAsync(root, service.KnownConsoles[0], account);

            await service.RemoveRegistrationAsync(root, console, account);
            // Marks the account as registered again, locally only; the sync below takes the host's
            // word and clears it.
            console.RegisteredAccountIds.Add(account.Id);
            await service.SyncRegistrationStateAsync(root, console, account);
            Assert.False(service.KnownConsoles[0].IsRegisteredFor(account.Id));

            await service.RegisterConsoleAsync(root, console, account);
            // Removing the account also drops the console's registration for it, and registering
            // with the removed account then asks the user to sign in.
            await service.RemoveAccountAsync(root, account.Id);
            Assert.Empty(service.Accounts);
            Assert.False(service.KnownConsoles[0].Registered);
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.RegisterConsoleAsync(root, console, account));
            Assert.Contains("sign in", error.Message);
        }
        finally
        {
            await service.StopHostAsync();
        }
    }
}

public sealed class RuntimeLogTailTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), "dilemma-log-" + Guid.NewGuid().ToString("N") + ".log");

    [Fact]
    public void ReadNew_ReturnsOnlyTextAppendedSinceTheLastRead()
    {
        // The file does not exist yet, and ReadNew returns an empty string rather than throwing.
        var tail = new RuntimeLogTail(_path);
        Assert.Equal(string.Empty, tail.ReadNew());

        File.WriteAllText(_path, "first\n");
        Assert.Equal("first\n", tail.ReadNew());
        // A second read with nothing appended is empty, because the tail keeps its offset.
        Assert.Equal(string.Empty, tail.ReadNew());

        // A character split across two writes comes out whole once its last byte is there.
        var bytes = Encoding.UTF8.GetBytes("second é");
        using (var stream = new FileStream(_path, FileMode.Append))
            stream.Write(bytes, 0, bytes.Length - 1);
        // The lead byte of é is held back until the next read completes it.
        Assert.Equal("second ", tail.ReadNew());
        using (var stream = new FileStream(_path, FileMode.Append))
            stream.Write(bytes, bytes.Length - 1, 1);
        Assert.Equal("é", tail.ReadNew());

        // A new, shorter log (the runtime started again) is read from its start.
        File.WriteAllText(_path, "new\n");
        // The file is now 4 bytes, shorter than the 15 bytes read so far (6 + 7 + 2), so the tail
        // starts over at 0.
        Assert.Equal("new\n", tail.ReadNew());
    }

    public void Dispose() => File.Delete(_path);
}
