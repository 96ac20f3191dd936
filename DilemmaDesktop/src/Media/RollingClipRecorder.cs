/*
 * Keeps a rolling on-disk buffer of recent video frames and PCM audio, then exports the last few
 * seconds as an MP4. Video is throttled to a target rate and queued raw, and a worker thread
 * encodes each frame as a JPEG and appends it to ten-second chunk files. Audio is resampled to 48
 * kHz stereo, given gap-free start times per source, and written by a second thread to its own
 * audio chunk files. Saving scans the chunk headers, builds a fixed-rate frame timeline and a
 * mixed audio track, writes an intermediate AVI, and converts it with an external FFmpeg process.
 * Old chunks are pruned when a video segment rolls over, but not while a save is running.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using DilemmaDesktop.Services;
using OpenCvSharp;

namespace DilemmaDesktop.Media;

internal sealed class RollingClipRecorder : IDisposable
{
    /// <summary>
    /// Bounded to 16 raw frames; when full, TryAdd fails and the frame is dropped instead of
    /// blocking the capture thread.
    /// </summary>
    private readonly BlockingCollection<Packet> _queue = new(new ConcurrentQueue<Packet>(), 16);
    private readonly BlockingCollection<Packet> _audioQueue = new(new ConcurrentQueue<Packet>(), 512);
    private readonly Thread _audioWorker; private readonly Thread _worker;
    private readonly object _audioClockGate = new();
    /// <summary>
    /// Expected start tick of the next chunk for each audio source, where zero means no chunk has
    /// arrived yet.
    /// </summary>
    private long _captureAudioNextTicks; private long _desktopAudioNextTicks;
    private readonly object _filesGate = new(); private readonly string _tempFolder = Path.Combine(Path.GetTempPath(),"Dilemma2KClips",Guid.NewGuid().ToString("N"));
    private FileStream? _segment; private BinaryWriter? _segmentWriter; private FileStream? _audioSegment; private BinaryWriter? _audioSegmentWriter; private long _audioSegmentStarted; private int _audioSegmentNumber; private long _segmentNumber,_segmentStarted,_lastVideo; private int _targetFps=30; private const int AudioSampleRate=48_000,AudioChannels=2; private int _disposed,_activeSaves,_frameWidth,_frameHeight;
    internal event Action<string>? Error;
    /// <summary>
    /// The video worker runs below normal priority and the PCM writer above it, so slow JPEG
    /// encoding does not hold up audio writes.
    /// </summary>
    internal RollingClipRecorder(){Directory.CreateDirectory(_tempFolder);_worker=new(Work){Name="Dilemma 2K Clip Buffer",IsBackground=true,Priority=ThreadPriority.BelowNormal};_worker.Start();_audioWorker=new(WorkAudio){Name="Dilemma 2K Clip PCM Writer",IsBackground=true,Priority=ThreadPriority.AboveNormal};_audioWorker.Start();}
    /// <summary>
    /// For example, a request for 120 is stored as 60 and a request for 10 as 15.
    /// </summary>
    internal void SetFps(int fps)=>Volatile.Write(ref _targetFps,Math.Clamp(fps,15,60));
    internal void AddAudio(byte[] pcm16,long timestamp,int sampleRate,int channels,bool desktop)
    {
        if(Volatile.Read(ref _disposed)!=0||pcm16.Length==0||sampleRate<=0||channels is<1 or>2)return;
        // A frame is 2 bytes per channel, so a stereo frame is 4 bytes; any trailing partial frame
        // is ignored.
        int sourceFrames=pcm16.Length/(2*channels);if(sourceFrames<=0)return;
        // For example, a 30 ms chunk at 44.1 kHz has 1323 frames, which becomes 1323*48000/44100 =
        // 1440 output frames.
        int frames=(int)Math.Round(sourceFrames*(double)AudioSampleRate/sampleRate);
        // Chunks longer than three seconds (144000 output frames) are rejected, which bounds how
        // far before the first video frame an audio packet can start.
        if(frames<=0||frames>AudioSampleRate*3)return;
        byte[] payload;
        // Audio already in the target format is queued as the same array, without a copy.
        if(sampleRate==AudioSampleRate&&channels==AudioChannels)payload=pcm16;
        else
        {
            // Linear resampler to the fixed 48 kHz stereo format used by the clip.
            payload=new byte[frames*4];
            for(int i=0;i<frames;i++)
            {
                // The source position is clamped to the last frame; for 44.1 kHz input, output
                // frame 10 maps to 9.1875, so a=9, b=10 and fraction=0.1875.
                double source=Math.Min(sourceFrames-1.0,i*(double)sampleRate/AudioSampleRate);
                int a=(int)source,b=Math.Min(sourceFrames-1,a+1);double fraction=source-a;
                for(int channel=0;channel<AudioChannels;channel++)
                {
                    // Mono input is copied into both output channels.
                    int sourceChannel=channels==1?0:channel;
                    short sampleA=BitConverter.ToInt16(pcm16,(a*channels+sourceChannel)*2);
                    short sampleB=BitConverter.ToInt16(pcm16,(b*channels+sourceChannel)*2);
                    short sample=(short)Math.Clamp((int)Math.Round(sampleA+(sampleB-sampleA)*fraction),short.MinValue,short.MaxValue);
                    // Each sample is stored little-endian, low byte first.
                    int position=(i*AudioChannels+channel)*2;payload[position]=(byte)sample;payload[position+1]=(byte)((ushort)sample>>8);
                }
            }
        }
        // Convert the native QPC instant to this fixed 48 kHz stream, then subtract
        // its real duration to obtain the first sample's presentation time. Independent
        // 30 ms WASAPI chunks are therefore appended contiguously apart from an actual
        // hardware/session discontinuity, eliminating [A][gap][A] epoch steps.
        long duration=(long)Math.Round(frames*(double)Stopwatch.Frequency/AudioSampleRate);
        // The timestamp marks the end of the chunk, so subtracting its duration gives the time of
        // its first sample.
        long start=timestamp-duration;
        lock(_audioClockGate)
        {
            long expected=desktop?_desktopAudioNextTicks:_captureAudioNextTicks;
            // A chunk that starts earlier than expected, or less than 350 ms after the expected
            // time, is moved to follow the previous one exactly; with a 10 MHz clock that
            // threshold is 3,500,000 ticks. A longer gap keeps its own start.
            if(expected!=0&&start-expected<Stopwatch.Frequency*35L/100)start=expected;
            if(desktop)_desktopAudioNextTicks=start+duration; else _captureAudioNextTicks=start+duration;
        }
        // Kind 3 marks desktop audio and kind 2 marks capture audio; the mixer treats both the
        // same.
        TryAddAudio(new(desktop?(byte)3:(byte)2,start,payload,0,0));
    }
    internal void AddVideo(PreviewFrame frame)
    {if(Volatile.Read(ref _disposed)!=0||frame.Width<=0||frame.Height<=0)return;long now=Stopwatch.GetTimestamp();long interval=Stopwatch.Frequency/Math.Max(1,Volatile.Read(ref _targetFps));if(now-Interlocked.Read(ref _lastVideo)<interval)return;Interlocked.Exchange(ref _lastVideo,now);int length=frame.PayloadLength;byte[] data=new byte[length];Buffer.BlockCopy(frame.Buffer,0,data,0,length);try{_queue.TryAdd(new(1,now,data,frame.Width,frame.Height));}catch(InvalidOperationException){}}
    internal void AddAudio(byte[] pcm16,long clockTicks)
    {if(Volatile.Read(ref _disposed)!=0||pcm16.Length==0)return;TryAddAudio(new(2,clockTicks,pcm16,0,0));}
    private void TryAddAudio(Packet packet)
    {try{_audioQueue.TryAdd(packet);}catch(InvalidOperationException){}}

    // Keep potentially slow disk syscalls off the native audio callback.
    private void WorkAudio()
    {
        try
        {
            foreach(Packet item in _audioQueue.GetConsumingEnumerable())
            {
                try
                {
                    // A new audio file starts for the first packet, and whenever a packet is ten
                    // or more seconds after the current file's first packet.
                    if(_audioSegment==null||item.Ticks-_audioSegmentStarted>=Stopwatch.Frequency*10L)StartAudioSegment(item.Ticks);
                    // Audio packets are stored with zero width and height.
                    WritePacket(_audioSegmentWriter!,item,item.Data,0,0);
                }
                catch(Exception ex){Error?.Invoke("Clip PCM writer: "+ex.Message);}
            }
        }
        catch(Exception ex){Error?.Invoke("Clip audio buffering: "+ex.Message);}
        finally{_audioSegmentWriter?.Dispose();_audioSegment?.Dispose();}
    }

    private void StartAudioSegment(long ticks)
    {
        _audioSegmentWriter?.Dispose(); _audioSegment?.Dispose();
        _audioSegmentStarted=ticks;
        string path=Path.Combine(_tempFolder,$"audio_{++_audioSegmentNumber:D8}.chunk");
        // CreateNew fails if the file already exists. The sharing flags let FindPackets read and
        // CleanupSegments delete the file while it is still open for writing.
        _audioSegment=new(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read|FileShare.Write|FileShare.Delete,128*1024);
        _audioSegmentWriter=new(_audioSegment);
    }

    /// <summary>
    /// Record layout is a 21-byte header (kind byte, tick Int64, payload length, width, height as
    /// Int32) followed by the payload. Flushing after each record keeps readers from seeing more
    /// than one partial record at the end of the file.
    /// </summary>
    private static void WritePacket(BinaryWriter writer,Packet item,byte[] payload,int width,int height)
    {
        writer.Write(item.Kind);writer.Write(item.Ticks);writer.Write(payload.Length);writer.Write(width);writer.Write(height);writer.Write(payload);writer.Flush();
    }
    private void Work()
    {
        try{foreach(Packet item in _queue.GetConsumingEnumerable()){try{byte[] payload=item.Data;int width=item.Width,height=item.Height;
            if(item.Kind==1)
            {
                using var raw=new Mat(height,width,MatType.CV_8UC3);
                // Tightly packed BGR data is copied in one step; otherwise rows are copied one at
                // a time.
                if(item.Data.Length==width*height*3)Marshal.Copy(item.Data,0,raw.Data,item.Data.Length);
                else
                {
                    // The stride is inferred from the buffer size; for example, 1918-pixel rows
                    // need 5754 bytes, but a buffer padded to 5760 per row gives a stride of 5760.
                    int sourceStride=item.Data.Length/height,rowBytes=width*3;
                    for(int y=0;y<height;y++)Marshal.Copy(item.Data,y*sourceStride,IntPtr.Add(raw.Data,y*width*3),rowBytes);
                }
                using var resized=new Mat();
                if(width>1280)
                {
                    // Wide frames are scaled to 1280 pixels wide with an even height; 2560x1440
                    // becomes 1280x720.
                    int outputHeight=Math.Max(2,(int)Math.Round(height*(1280.0/width)) & ~1);width=1280;height=outputHeight;
                    Cv2.Resize(raw,resized,new Size(width,height),0,0,InterpolationFlags.Area);
                }
                else raw.CopyTo(resized);
                Cv2.ImEncode(".jpg",resized,out payload!,new[]{new ImageEncodingParam(ImwriteFlags.JpegQuality,72)});
                // A frame that encodes to an empty JPEG is skipped and not written.
                if(payload.Length==0)continue;
            }
            lock(_filesGate)
            {
                // The segment rolls over every ten seconds of frame ticks, and each rollover also
                // prunes old chunks, all under _filesGate.
                if(_segment==null||item.Ticks-_segmentStarted>=Stopwatch.Frequency*10){StartSegment(item.Ticks);CleanupSegments(item.Ticks);}
                WritePacket(_segmentWriter!,item,payload,width,height);
                if(item.Kind==1){_frameWidth=width;_frameHeight=height;}
            }}catch(Exception ex){Error?.Invoke("Clip frame: "+ex.Message);}}
        }catch(Exception ex){Error?.Invoke("Clip buffer: "+ex.Message);}
        finally{lock(_filesGate){_segmentWriter?.Dispose();_segment?.Dispose();}}
    }
    private void StartSegment(long ticks)
    {_segmentWriter?.Dispose();_segment?.Dispose();_segmentStarted=ticks;_segmentNumber++;string path=Path.Combine(_tempFolder,$"{_segmentNumber:D8}.chunk");_segment=new(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read|FileShare.Write|FileShare.Delete,128*1024);_segmentWriter=new(_segment);}
    private void CleanupSegments(long nowTicks)
    {if(Volatile.Read(ref _activeSaves)!=0)return;long cutoff=nowTicks-315L*Stopwatch.Frequency;foreach(string file in Directory.EnumerateFiles(_tempFolder,"*.chunk")){if(_segment!=null&&file.EndsWith($"{_segmentNumber:D8}.chunk",StringComparison.Ordinal)&&!Path.GetFileName(file).StartsWith("audio_",StringComparison.Ordinal))continue;if(_audioSegment!=null&&file.EndsWith($"audio_{_audioSegmentNumber:D8}.chunk",StringComparison.Ordinal))continue;try{using var reader=new BinaryReader(new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete));if(reader.BaseStream.Length<9)continue;reader.ReadByte();long first=reader.ReadInt64();if(first<cutoff)File.Delete(file);}catch{}}}

    /// <summary>
    /// Reads only the record headers and skips over the payloads, recording each payload's file
    /// offset so ReadBytes can load it later. Files are scanned in name order, but the result is
    /// sorted by tick.
    /// </summary>
    private static IReadOnlyList<IndexedPacket> FindPackets(string directory,long cutoff)
    {
        var packets=new List<IndexedPacket>();
        foreach(string path in Directory.EnumerateFiles(directory,"*.chunk").OrderBy(x=>x))
        {
            try
            {
                using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);
                using var reader=new BinaryReader(file); while(file.Position+21<=file.Length)
                {
                    byte kind=reader.ReadByte();long ticks=reader.ReadInt64();int bytes=reader.ReadInt32();int width=reader.ReadInt32();int height=reader.ReadInt32();long position=file.Position;
                    // A live writer may have an incomplete final packet; stop there
                    // instead of reading past the end of the file.
                    if(bytes<0||bytes>16_000_000||file.Position+bytes>file.Length)break;
                    if(ticks>=cutoff)packets.Add(new(path,position,kind,ticks,bytes,width,height));file.Position+=bytes;
                }
            }
            catch(IOException){}
        }
        return packets.OrderBy(p=>p.Ticks).ToArray();
    }

    internal async Task<(string Path,int Frames,bool HasAudio)> SaveAsync(string folder,int seconds,int fps)
    {Interlocked.Increment(ref _activeSaves);try{return await SaveCoreAsync(folder,seconds,fps);}finally{Interlocked.Decrement(ref _activeSaves);}}

    private async Task<(string Path,int Frames,bool HasAudio)> SaveCoreAsync(string folder,int seconds,int fps)
    {
        seconds=Math.Clamp(seconds,1,300);fps=Math.Clamp(fps,15,60);Directory.CreateDirectory(folder);
        long now=Stopwatch.GetTimestamp(),start=now-seconds*Stopwatch.Frequency;
        IReadOnlyList<IndexedPacket> packets=await Task.Run(()=>FindPackets(_tempFolder,start));
        // A valid clip is legitimately "video only" when no audio packets were buffered.
        IndexedPacket firstVideo=packets.FirstOrDefault(p=>p.Kind==1);
        // FirstOrDefault on a struct gives Kind 0 when no video exists, which this check catches.
        if(firstVideo.Kind!=1)throw new InvalidOperationException("No clip video frames were buffered. Enable Clipping in Clip Settings BEFORE launching the script, then let capture run for several seconds before pressing Clip.");
        // Only frames with the same size as the first one are used, so one clip never mixes frame
        // sizes.
        IndexedPacket[] sources=packets.Where(p=>p.Kind==1&&p.Width==firstVideo.Width&&p.Height==firstVideo.Height).OrderBy(p=>p.Ticks).ToArray();
        if(sources.Length==0)throw new InvalidOperationException("No clip frames are available.");

        var events=new List<(long Ticks,byte Kind,Func<byte[]> Payload)>();int frames=0;
        // Samples the buffered frames at a fixed rate, repeating or skipping frames as needed. For
        // example, frames at 0 and 100 ms at 30 fps give due times of 0, 33, 67 and 100 ms,
        // producing A, A, A, B. Frame payloads are read only when the muxer calls the delegate.
        int cursor=0; long due=sources[0].Ticks,framePeriod=Stopwatch.Frequency/fps;
        while(due<=sources[^1].Ticks)
        {
            while(cursor+1<sources.Length&&sources[cursor+1].Ticks<=due)cursor++;
            IndexedPacket packet=sources[cursor];events.Add((due,1,()=>ReadBytes(packet)));frames++;due+=framePeriod;
        }

        int audioBytes=0;
        // Audio starting up to three seconds before the first frame is included, matching the
        // longest chunk AddAudio accepts; its leading part is trimmed below.
        IndexedPacket[] audioPackets=packets.Where(p=>(p.Kind==2||p.Kind==3)&&p.Ticks<=sources[^1].Ticks&&p.Ticks+3L*Stopwatch.Frequency>=sources[0].Ticks).OrderBy(p=>p.Ticks).ToArray();
        if(audioPackets.Length>0)
        {
            // The mix covers the video span plus one frame period; ten seconds at 30 fps gives
            // 480000+1600 frames.
            int clipFrames=(int)Math.Ceiling((sources[^1].Ticks-sources[0].Ticks)*AudioSampleRate/(double)Stopwatch.Frequency)+AudioSampleRate/fps;
            var mix=new short[clipFrames*AudioChannels];
            foreach(IndexedPacket packet in audioPackets)
            {
                byte[] payload=ReadBytes(packet);int available=payload.Length/4;
                // The offset is negative for packets that start before the first frame, and frame
                // then skips their leading samples.
                int offset=(int)Math.Round((packet.Ticks-sources[0].Ticks)*AudioSampleRate/(double)Stopwatch.Frequency);
                int frame=Math.Max(0,-offset),end=Math.Min(available,clipFrames-offset),source=frame;
                for(;frame<end;frame++,source++)
                {
                    int output=(offset+frame)*AudioChannels,input=source*4;
                    short left=(short)(payload[input]|payload[input+1]<<8),right=(short)(payload[input+2]|payload[input+3]<<8);
                    // Overlapping capture and desktop audio are summed with saturation instead of
                    // wrapping.
                    mix[output]=(short)Math.Clamp(mix[output]+left,short.MinValue,short.MaxValue);
                    mix[output+1]=(short)Math.Clamp(mix[output+1]+right,short.MinValue,short.MaxValue);
                }
            }
            byte[] mixedPcm=new byte[mix.Length*2];Buffer.BlockCopy(mix,0,mixedPcm,0,mixedPcm.Length);audioBytes=mixedPcm.Length;
            // 12000 frames are 250 ms at 48 kHz. Each chunk is stamped with its own time, so
            // sorting interleaves audio with video.
            const int chunkFrames=12000;
            for(int sample=0;sample<clipFrames;sample+=chunkFrames)
            {
                int byteOffset=sample*AudioChannels*2,byteCount=Math.Min(chunkFrames,clipFrames-sample)*AudioChannels*2;
                long ticks=sources[0].Ticks+(long)Math.Round(sample*(double)Stopwatch.Frequency/AudioSampleRate);
                events.Add((ticks,2,()=>{byte[] chunk=new byte[byteCount];Buffer.BlockCopy(mixedPcm,byteOffset,chunk,0,byteCount);return chunk;}));
            }
        }
        events.Sort((x,y)=>x.Ticks.CompareTo(y.Ticks));
        string baseName="Dilemma_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        string destination=Path.Combine(folder,baseName+".mp4");string intermediate=Path.Combine(_tempFolder,baseName+".avi");
        try
        {
            // The frame count and total audio byte count are given to the muxer before it consumes
            // the events in time order.
            await Task.Run(()=>MjpegAviMuxer.Write(intermediate,firstVideo.Width,firstVideo.Height,fps,AudioChannels,AudioSampleRate,frames,audioBytes,events.Select(p=>(p.Kind,p.Payload))));
            if(!File.Exists(intermediate)||new FileInfo(intermediate).Length==0)throw new IOException("The clip buffer produced an empty intermediate video file.");
            await EncodeMp4Async(intermediate,destination,fps);
            return(destination,frames,audioBytes>0);
        }
        catch
        {
            // A partial MP4 is removed on any failure, and the exception is then rethrown.
            try{File.Delete(destination);}catch{}
            throw;
        }
        finally{try{File.Delete(intermediate);}catch{}}
    }
    private static string FindFfmpeg()
    {
        // Checks the app and process folders first, trying Tools\ffmpeg.exe before ffmpeg.exe, and
        // then each PATH entry.
        foreach(string baseFolder in new[]{AppContext.BaseDirectory,Path.GetDirectoryName(Environment.ProcessPath)??string.Empty}.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        { foreach(string relative in new[]{Path.Combine("Tools","ffmpeg.exe"),"ffmpeg.exe"}){string full=Path.Combine(baseFolder,relative);if(File.Exists(full))return full;}}
        foreach(string part in (Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator))
        {if(string.IsNullOrWhiteSpace(part))continue;try{string full=Path.Combine(part.Trim().Trim('"'),"ffmpeg.exe");if(File.Exists(full))return full;}catch(ArgumentException){}}
        throw new FileNotFoundException("FFmpeg not found. The installer should provide Tools\\ffmpeg.exe beside Dilemma.exe. Reinstall a build containing the FFmpeg payload.");
    }
    private static async Task EncodeMp4Async(string source,string destination,int fps)
    {using var process=new Process();process.StartInfo=new ProcessStartInfo{FileName=FindFfmpeg(),UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=false};foreach(string argument in new[]{"-hide_banner","-nostdin","-loglevel","error","-y","-i",source,"-map","0:v:0","-map","0:a:0?","-c:v","libx264","-preset","veryfast","-crf","21","-pix_fmt","yuv420p","-r",fps.ToString(System.Globalization.CultureInfo.InvariantCulture),"-c:a","aac","-b:a","160k","-movflags","+faststart",destination})process.StartInfo.ArgumentList.Add(argument);try{if(!process.Start())throw new InvalidOperationException("FFmpeg process did not start.");}catch(Exception ex){throw new IOException("Could not launch FFmpeg at '"+process.StartInfo.FileName+"': "+ex.Message,ex);}
        // Standard error is read while waiting for exit, so a full pipe cannot block FFmpeg.
        Task<string> errors=process.StandardError.ReadToEndAsync();await process.WaitForExitAsync().ConfigureAwait(false);string error=await errors.ConfigureAwait(false);
        // Failure is reported from a non-zero exit or an empty or missing output, using FFmpeg's
        // error text cut to 900 characters.
        if(process.ExitCode!=0||!File.Exists(destination)||new FileInfo(destination).Length==0){string reason=string.IsNullOrWhiteSpace(error)?$"FFmpeg exited with code {process.ExitCode}.":error.Trim();throw new IOException("MP4 export failed using '"+process.StartInfo.FileName+"': "+(reason.Length>900?reason[..900]:reason));}
    }
    private static byte[] ReadBytes(IndexedPacket packet)
    {using var file=new FileStream(packet.Path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);file.Position=packet.Position;var payload=new byte[packet.Bytes];file.ReadExactly(payload);return payload;}
    public void Dispose()
    {if(Interlocked.Exchange(ref _disposed,1)!=0)return;_queue.CompleteAdding();_audioQueue.CompleteAdding();_worker.Join(3000);_audioWorker.Join(3000);try{Directory.Delete(_tempFolder,true);}catch{}_queue.Dispose();_audioQueue.Dispose();}
    private readonly record struct Packet(byte Kind,long Ticks,byte[] Data,int Width,int Height);
    /// <summary>
    /// Position is the offset of the payload, just after the 21-byte header.
    /// </summary>
    private readonly record struct IndexedPacket(string Path,long Position,byte Kind,long Ticks,int Bytes,int Width,int Height);
}
