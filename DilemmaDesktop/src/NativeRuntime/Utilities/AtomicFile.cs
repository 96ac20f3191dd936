using System.IO;

namespace DilemmaDesktop.NativeRuntime.Utilities;

public static class AtomicFile
{
    /// <summary>
    /// Writes to a temporary file beside the target and then moves it over the target, so a reader
    /// sees either the old or the new text, never a half-written file.
    /// </summary>
    public static void WriteAllText(string path, string contents)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temp = Path.Combine(directory, $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, contents);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Only left behind when the write or the move failed.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
