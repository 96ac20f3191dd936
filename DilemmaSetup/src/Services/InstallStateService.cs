/*
 * Records a finished install as an indented JSON object in install_state.json under the common
 * application data folder, then logs the path. The object holds the mode's name, a fixed version
 * string and the local time with its offset. The folder is created first if missing, and any
 * earlier record is overwritten.
 */
using System.IO;
using System.Text.Json;
using DilemmaSetup.Models;

namespace DilemmaSetup.Services;

/// <summary>
/// Records a finished install as JSON beside the logs under the machine-wide ProgramData folder.
/// </summary>
public sealed class InstallStateService
{
    private const string Version = "7.08";

    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Dilemma",
        "install_state.json");

    public void WriteSuccessfulInstall(InstallMode mode, InstallerLogger logger)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        string json = JsonSerializer.Serialize(
            new { mode = mode.ToString(), version = Version, installedAt = DateTimeOffset.Now },
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(StatePath, json);
        logger.Write("Install state written: " + StatePath);
    }
}
