/*
 * Runs InstallCoordinator and its services inside a temporary working folder. The stubs folder
 * comes first on PATH, and DILEMMA_STUB_SERVICES points at services.txt, which the full install
 * test reads back as the list of services set up. The constructor seeds the install folder with an
 * old Dilemma.exe and old.txt, so a test can tell a replaced folder from an untouched one. Dispose
 * restores the working folder and environment, then deletes the scratch tree. Bad payloads reach
 * the coordinator by reflection: its private _payload service gets its private _assembly swapped
 * for a ZipAssembly that serves an in-memory zip.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using DilemmaSetup.Models;
using DilemmaSetup.Services;
using Xunit;

namespace Dilemma.Tests;

/// <summary>
/// The installer's jobs, run in a scratch folder (there C:\Dilemma is a folder of that name) with
/// the stubs folder first on PATH, so sc.exe and winget are the stand-ins.
/// </summary>
[Collection("Process")]
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// The full install test expects this to be the only folder directly under the working
    /// directory, so it must resolve inside the scratch root set in the constructor.
    /// </summary>
    private const string Install = @"C:\Dilemma";
    private const string ServiceListVariable = "DILEMMA_STUB_SERVICES";
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// These three values are read at field initialization, before the constructor changes them, so
    /// Dispose can put each one back.
    /// </summary>
    private readonly string _oldDirectory = Directory.GetCurrentDirectory();
    private readonly string? _oldPath = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _oldServiceList = Environment.GetEnvironmentVariable(ServiceListVariable);
    private readonly string _root = Directory.CreateTempSubdirectory("dilemma-setup-").FullName;
    private readonly InstallerLogger _logger = new();

    public InstallerTests()
    {
        string stubs = AppContext.BaseDirectory;
        // Climbs one parent at a time from the test output folder until it finds a folder that
        // holds stubs/sc.exe.
        while (!File.Exists(Path.Combine(stubs, "stubs", "sc.exe")))
        {
            stubs = Path.GetDirectoryName(stubs)!;
        }

        Directory.SetCurrentDirectory(_root);
        // Prepending puts the stubs ahead of any other sc.exe or winget, while the old PATH is
        // kept after them.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + _oldPath);
        Environment.SetEnvironmentVariable(ServiceListVariable, Path.Combine(_root, "services.txt"));
        Directory.CreateDirectory(Install);
        // The text "old" marks the previous app, so later checks can tell whether Dilemma.exe was
        // replaced.
        File.WriteAllText(Path.Combine(Install, "Dilemma.exe"), "old");
        File.WriteAllText(Path.Combine(Install, "old.txt"), "old");
    }

    public void Dispose()
    {
        _logger.Dispose();
        Directory.SetCurrentDirectory(_oldDirectory);
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        Environment.SetEnvironmentVariable(ServiceListVariable, _oldServiceList);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task FullInstallInstallsDriversAndReplacesTheApp()
    {
        Directory.CreateDirectory(Path.Combine(@"C:\DilemmaRP", "Old"));
        Directory.CreateDirectory(@"C:\DILEMMA (TITAN)");
        Directory.CreateDirectory(@"C:\DilemmaPY");
        Reports progress = new();

        await new InstallCoordinator(_logger).InstallAsync(InstallMode.LauncherOnly, progress, CancellationToken.None);

        // Only the payload's two files remain, so the folder was replaced rather than merged:
        // old.txt is gone.
        Assert.Equal(["Dilemma.exe", "Tools/ffmpeg.exe"], Directory.GetFiles(Install, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(Install, file)).Order());
        Assert.StartsWith("Placeholder", File.ReadAllText(Path.Combine(Install, "Dilemma.exe")));
        // Legacy folders, the stage and the backup are all gone.
        Assert.Equal([Path.Combine(".", Install)], Directory.GetDirectories("."));
        // Both driver services are set up, ViGEmBus before HidHide.
        Assert.Equal(["ViGEmBus", "HidHide"], File.ReadAllLines("services.txt"));
        string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Dilemma.desktop");
        Assert.Contains(Path.GetFullPath(Path.Combine(Install, "Dilemma.exe")), File.ReadAllText(shortcut));
        Assert.Equal("LauncherOnly", ReadStateMode());
        // progress[^1] is the last report, so InstallAsync must report at least once.
        Assert.Equal(("Installation complete", 100d), (progress[^1].Status, progress[^1].Percent));
    }

    [Fact]
    public async Task AppOnlyUpdateLeavesTheDriversAlone()
    {
        // Without the stand-ins on PATH a driver check could not start sc.exe.
        Environment.SetEnvironmentVariable("PATH", _oldPath);

        await new InstallCoordinator(_logger).InstallAsync(InstallMode.AppOnly, new Reports(), CancellationToken.None);

        Assert.StartsWith("Placeholder", File.ReadAllText(Path.Combine(Install, "Dilemma.exe")));
        // Even an app-only update replaces the whole folder, so old.txt does not survive.
        Assert.False(File.Exists(Path.Combine(Install, "old.txt")));
        Assert.Equal("AppOnly", ReadStateMode());
    }

    [Fact]
    public async Task BadPayloadLeavesTheCurrentInstallAsItWas()
    {
        Directory.CreateDirectory(@"C:\DilemmaRP");
        (byte[] Zip, string Missing)[] payloads =
        [
            (Zip(("Tools/ffmpeg.exe", 1_000_000)), "Dilemma.exe"),
            (Zip(("Dilemma.exe", 10), ("Tools/ffmpeg.exe", 999_999)), "ffmpeg.exe")
        ];
        // The two payloads sit on either side of the size check on ffmpeg.exe. At 1,000,000 bytes
        // it passes, so the first payload fails only for the absent Dilemma.exe; at 999,999 bytes
        // it fails even with Dilemma.exe present.
        foreach ((byte[] zip, string missing) in payloads)
        {
            // Each payload gets a fresh coordinator, since UsePayload swaps the assembly inside
            // that coordinator's own payload service.
            InstallCoordinator coordinator = new(_logger);
            UsePayload(typeof(InstallCoordinator).GetField("_payload", Private)!.GetValue(coordinator)!, zip);

            InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => coordinator.InstallAsync(InstallMode.AppOnly, new Reports(), CancellationToken.None));

            Assert.Contains(missing, error.Message);
            Assert.Equal(["Dilemma.exe", "old.txt"], Directory.GetFiles(Install).Select(Path.GetFileName).Order());
            Assert.Equal("old", File.ReadAllText(Path.Combine(Install, "Dilemma.exe")));
            Assert.True(Directory.Exists(@"C:\DilemmaRP"));
        }
    }

    [Fact]
    public async Task PayloadEntryOutsideTheTargetIsRefused()
    {
        EmbeddedPayloadService payload = new();
        // "../x" would resolve from the relative "stage" folder to x in the working directory
        // itself, which the last assert checks was never written.
        UsePayload(payload, Zip(("../x", 1)));

        await Assert.ThrowsAsync<InvalidDataException>(() => payload.ExtractZipAsync(
            EmbeddedPayloadService.DilemmaResource, "stage", _ => { }, _logger, CancellationToken.None));

        Assert.False(File.Exists("x"));
    }

    [Fact]
    public void ReplaceDirectoryRestoresTheBackupWhenActivationFails()
    {
        // The stage folder doesn't exist, so activation throws; the asserts then check that the
        // old folder is back and its .__old__ backup is gone.
        Assert.Throws<DirectoryNotFoundException>(
            () => new DirectorySwapService().ReplaceDirectory("missing-stage", Install, _logger));

        Assert.Equal("old", File.ReadAllText(Path.Combine(Install, "old.txt")));
        Assert.False(Directory.Exists(Install + ".__old__"));
    }

    private static string? ReadStateMode()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dilemma", "install_state.json");
        using JsonDocument state = JsonDocument.Parse(File.ReadAllText(path));
        return state.RootElement.GetProperty("mode").GetString();
    }

    private static byte[] Zip(params (string Name, int Size)[] entries)
    {
        using MemoryStream stream = new();
        // The archive is disposed before ToArray so that its central directory is written into the
        // stream.
        using (ZipArchive archive = new(stream, ZipArchiveMode.Create))
        {
            foreach ((string name, int size) in entries)
            {
                using Stream entry = archive.CreateEntry(name).Open();
                // Each entry is size zero bytes; only its name and length carry meaning here.
                entry.Write(new byte[size]);
            }
        }

        return stream.ToArray();
    }

    // EmbeddedPayloadService reads its zip from _assembly; this assembly stand-in serves another one.
    private static void UsePayload(object payloadService, byte[] zip) =>
        typeof(EmbeddedPayloadService).GetField("_assembly", Private)!.SetValue(payloadService, new ZipAssembly(zip));

    /// <summary>
    /// Overrides only the two manifest-resource members. GetManifestResourceStream returns a new
    /// MemoryStream on each call, so every read starts at the first byte.
    /// </summary>
    private sealed class ZipAssembly(byte[] zip) : Assembly
    {
        public override string[] GetManifestResourceNames() => [EmbeddedPayloadService.DilemmaResource];

        public override Stream? GetManifestResourceStream(string name) =>
            name == EmbeddedPayloadService.DilemmaResource ? new MemoryStream(zip) : null;
    }

    /// <summary>
    /// Keeps every progress report in arrival order.
    /// </summary>
    private sealed class Reports : List<InstallProgress>, IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => Add(value);
    }
}
