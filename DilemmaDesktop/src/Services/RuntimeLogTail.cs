using System.IO;
using System.Text;

namespace DilemmaDesktop.Services;

/// <summary>
/// Reads what the runtime appended to its log since the last read. A file that shrank was replaced,
/// so it is read again from the start.
/// </summary>
public sealed class RuntimeLogTail
{
    private readonly string _path;
    // Keeps a UTF-8 sequence that a read cut in half until the next read completes it.
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    private long _position;

    public RuntimeLogTail(string path)
    {
        _path = path;
    }

    public string ReadNew()
    {
        if (!File.Exists(_path))
        {
            return string.Empty;
        }

        using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length < _position)
        {
            _position = 0;
            _decoder.Reset();
        }
        var bytes = new byte[stream.Length - _position];
        stream.Position = _position;
        stream.ReadExactly(bytes);
        _position += bytes.Length;
        var chars = new char[_decoder.GetCharCount(bytes, 0, bytes.Length)];
        int count = _decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
        return new string(chars, 0, count);
    }
}
