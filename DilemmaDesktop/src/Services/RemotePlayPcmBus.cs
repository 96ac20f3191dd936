namespace DilemmaRemotePlayHost;

/// <summary>
/// Decoded Remote Play audio, in process: RemotePlayService raises AudioDecoded for every PCM chunk
/// that the host sends, and plays it at PlaybackGain when Remote Play sound is on.
/// </summary>
public static class RemotePlayPcmBus
{
    /// <summary>16-bit PCM, its Stopwatch timestamp at the chunk's end, sample rate and channel count.</summary>
    public static event Action<byte[], long, int, int>? AudioDecoded;

    /// <summary>0..1; the preview's output volume (0 while output sound is off).</summary>
    public static float PlaybackGain { get; set; } = 1f;

    public static void Publish(byte[] pcm16, long timestamp, int sampleRate, int channels) =>
        AudioDecoded?.Invoke(pcm16, timestamp, sampleRate, channels);
}
