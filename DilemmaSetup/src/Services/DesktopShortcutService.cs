using System.IO;

namespace DilemmaSetup.Services;

/// <summary>
/// Creates or replaces the "Dilemma" shortcut on the all-users desktop, starting the program in its
/// own folder.
/// </summary>
public sealed class DesktopShortcutService
{
    private const string ShortcutName = "Dilemma";

    public void CreateOrReplace(string exePath, InstallerLogger logger)
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        string workingDirectory = Path.GetDirectoryName(exePath)!;

        // Windows makes .lnk files through the shell's COM object. Other systems have no such
        // object, so a freedesktop launcher file holds the same target and folder there.
        if (!OperatingSystem.IsWindows())
        {
            string entryPath = Path.Combine(desktop, ShortcutName + ".desktop");
            File.WriteAllText(
                entryPath,
                $"[Desktop Entry]\nType=Application\nName={ShortcutName}\n" +
                $"Exec=\"{Path.GetFullPath(exePath)}\"\nPath={Path.GetFullPath(workingDirectory)}\n");
            logger.Write("Desktop shortcut written: " + entryPath);
            return;
        }

        string shortcutPath = Path.Combine(desktop, ShortcutName + ".lnk");
        // Save overwrites an existing shortcut of the same name.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = exePath;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.IconLocation = exePath + ",0";
        shortcut.Save();
        logger.Write("Desktop shortcut written: " + shortcutPath);
    }
}
