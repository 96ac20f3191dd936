using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DilemmaDesktop.Media;

public sealed record AudioDeviceChoice(string Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// Captures one WASAPI endpoint: the capture card's audio (played to the chosen output at the set
/// volume) or, with desktopLoopback, what the default output plays (for clips only). Every chunk
/// also goes to the clip recorder when one is given.
/// </summary>
internal sealed class CaptureAudioMonitor : IDisposable
{
    private readonly WasapiRecorder _capture;
    private readonly RollingClipRecorder? _clipRecorder;
    private readonly bool _desktop;
    private readonly BufferedWaveProvider? _buffer;
    private readonly VolumeSampleProvider? _volume;
    private readonly WasapiPlayer? _output;
    private int _disposed;

    /// <param name="sourceId">A capture endpoint id, or "auto": the endpoint named like sourceNameHint (the video capture device) or like a capture card.</param>
    /// <param name="playbackId">A render endpoint id, "default", or null for no playback.</param>
    internal CaptureAudioMonitor(string sourceId, string? playbackId, RollingClipRecorder? clipRecorder, bool desktopLoopback = false, string? sourceNameHint = null)
    {
        _clipRecorder = clipRecorder;
        _desktop = desktopLoopback;
        using var devices = new MMDeviceEnumerator();
        if (desktopLoopback)
        {
            SourceName = "Desktop audio";
            _capture = new WasapiRecorderBuilder().WithLoopbackCapture().Build();
        }
        else
        {
            MMDevice device = ResolveSource(devices, sourceId, sourceNameHint);
            SourceName = device.FriendlyName;
            _capture = new WasapiRecorderBuilder().WithDevice(device).Build();
            if (playbackId != null)
            {
                MMDevice render = playbackId == "default"
                    ? devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : devices.GetDevice(playbackId);
                // About half a second of buffer; older audio is dropped rather than delayed.
                // Same bytes; the plain format is one that the sample conversion takes.
                var format = _capture.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : _capture.WaveFormat;
                _buffer = new BufferedWaveProvider(format, TimeSpan.FromMilliseconds(500)) { DiscardOnBufferOverflow = true };
                _volume = new VolumeSampleProvider(_buffer.ToSampleProvider());
                _output = new WasapiPlayerBuilder().WithDevice(render).WithSharedMode().WithLatency(40).Build();
                _output.Init(_volume);
            }
        }

        _capture.DataAvailable += OnData;
        _capture.StartRecording();
        _output?.Play();
    }

    /// <summary>The captured endpoint's name.</summary>
    internal string SourceName { get; }

    internal static List<AudioDeviceChoice> Enumerate(DataFlow flow)
    {
        using var devices = new MMDeviceEnumerator();
        return devices.EnumerateAudioEndPoints(flow, DeviceState.Active)
            .Select(d => new AudioDeviceChoice(d.ID, d.FriendlyName))
            .ToList();
    }

    internal void SetPlaybackVolume(float gain)
    {
        if (_volume != null)
            _volume.Volume = Math.Clamp(gain, 0f, 1f);
    }

    private static MMDevice ResolveSource(MMDeviceEnumerator devices, string sourceId, string? hint)
    {
        if (!string.Equals(sourceId, "auto", StringComparison.OrdinalIgnoreCase))
            return devices.GetDevice(sourceId);
        var endpoints = devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();
        return endpoints.FirstOrDefault(d => !string.IsNullOrWhiteSpace(hint) && d.FriendlyName.Contains(hint, StringComparison.OrdinalIgnoreCase))
            ?? endpoints.FirstOrDefault(d => new[] { "capture", "hdmi", "video" }.Any(w => d.FriendlyName.Contains(w, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException("No capture-card audio input was found. Pick the input under Sound Settings.");
    }

    private void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        if (buffer.IsEmpty || Volatile.Read(ref _disposed) != 0)
            return;
        // A packet flagged silent may hold anything, so it is taken as zeros.
        byte[] data = (flags & AudioClientBufferFlags.Silent) != 0 ? new byte[buffer.Length] : buffer.ToArray();
        _buffer?.AddSamples(data, 0, data.Length);
        if (_clipRecorder == null)
            return;
        WaveFormat format = _capture.WaveFormat;
        byte[]? pcm = ToPcm16Stereo(data, data.Length, format);
        if (pcm == null)
            return;
        // The recorder takes the instant of the packet's end in Stopwatch ticks; WASAPI gives the
        // first frame's QPC time in 100 ns units (0 when the device has none: now is used).
        long frames = data.Length / format.BlockAlign;
        long end = qpcPosition > 0
            ? (long)(qpcPosition * (Stopwatch.Frequency / 10_000_000.0)) + frames * Stopwatch.Frequency / format.SampleRate
            : Stopwatch.GetTimestamp();
        _clipRecorder.AddAudio(pcm, end, format.SampleRate, Math.Min(2, format.Channels), _desktop);
    }

    /// <summary>
    /// The recorder takes 16-bit mono or stereo: float, 16-, 24- and 32-bit input is converted and
    /// only the first two channels are kept. Other formats give null.
    /// </summary>
    private static byte[]? ToPcm16Stereo(byte[] data, int length, WaveFormat format)
    {
        int bytesPerSample = format.BitsPerSample / 8, channels = format.Channels, keep = Math.Min(2, channels);
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format is WaveFormatExtensible extensible && extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        if (bytesPerSample is not (2 or 3 or 4) || channels < 1)
            return null;
        int frames = length / (bytesPerSample * channels);
        var pcm = new byte[frames * keep * 2];
        for (int frame = 0; frame < frames; frame++)
        {
            for (int channel = 0; channel < keep; channel++)
            {
                int at = (frame * channels + channel) * bytesPerSample;
                short sample = bytesPerSample switch
                {
                    2 => BitConverter.ToInt16(data, at),
                    3 => (short)((data[at + 1]) | (data[at + 2] << 8)),
                    _ when isFloat => (short)Math.Clamp(BitConverter.ToSingle(data, at) * 32767f, short.MinValue, short.MaxValue),
                    _ => (short)(BitConverter.ToInt32(data, at) >> 16),
                };
                int to = (frame * keep + channel) * 2;
                pcm[to] = (byte)sample;
                pcm[to + 1] = (byte)(sample >> 8);
            }
        }
        return pcm;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _capture.DataAvailable -= OnData;
        try { _capture.StopRecording(); } catch { }
        _capture.Dispose();
        _output?.Dispose();
    }
}
