/*
 * Records frames into a new H.264 MP4 file through a Media Foundation sink writer. The constructor
 * starts Media Foundation, sets H.264 output and RGB32 input at 2 frames per second, and begins
 * writing. AddFrame copies each frame into a sample stamped at half-second steps, Complete
 * finalizes the file and checks its size, and Dispose releases the writer and shuts Media
 * Foundation down. Each public method checks that it runs on the thread that created the object.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace OblaRo.Support;

/// <summary>
/// Encodes RGB32 frames on its owner thread into an H.264 MP4 through Media Foundation.
/// </summary>
internal sealed class Mp4H264Writer : IDisposable
{
    public const int FramesPerSecond = 2;
    public const int Bitrate = 400_000;
    /// <summary>
    /// Sample times are in 100-nanosecond units, so each frame lasts 5,000,000 ticks, which is half
    /// a second.
    /// </summary>
    private const long FrameTicks = 10_000_000L / FramesPerSecond;
    private readonly int ownerThread=Environment.CurrentManagedThreadId;
    private readonly int frameBytes;
    private readonly string path;
    private Mf.SinkWriter? writer;
    private int streamIndex;
    private bool started,complete;

    public int FrameCount{get;private set;}
    public long Length=>File.Exists(path)?new FileInfo(path).Length:0;

    public Mp4H264Writer(string path,int width,int height)
    {
        // Width and height must both be even and fit within 1280x720.
        if(width<=0||height<=0||width>1280||height>720||(width&1)!=0||(height&1)!=0)
            throw new ArgumentOutOfRangeException(nameof(width));
        this.path=Path.GetFullPath(path);
        // Refuses a name without the .mp4 extension and any file that already exists, so a
        // recording never overwrites one.
        if(!Path.GetExtension(path).Equals(".mp4",StringComparison.OrdinalIgnoreCase)||File.Exists(path))
            throw new IOException("A new MP4 recording path is required.");
        // RGB32 takes 4 bytes per pixel, so a 1280x720 frame needs 3,686,400 bytes.
        frameBytes=checked(width*height*4);
        Mf.MediaType? output=null,input=null;Mf.Attributes? attributes=null;
        // On failure, Dispose releases the writer and shuts Media Foundation down before the
        // exception propagates, and the local types and attributes are released on both paths.
        try
        {
            // started is set only after startup succeeds, so Dispose shuts down only what was
            // actually started.
            Mf.Check(Mf.MFStartup(0x00020070,0));started=true;
            Mf.Check(Mf.MFCreateAttributes(out attributes,1));
            Mf.Check(attributes.SetUINT32(in Mf.DisableThrottling,1));
            Mf.Check(Mf.MFCreateSinkWriterFromURL(this.path,IntPtr.Zero,attributes,out writer));
            Mf.Check(Mf.MFCreateMediaType(out output));Configure(output,Mf.H264,width,height);
            Mf.Check(output.SetUINT32(in Mf.AvgBitrate,Bitrate));
            Mf.Check(writer.AddStream(output,out streamIndex));
            Mf.Check(Mf.MFCreateMediaType(out input));Configure(input,Mf.Rgb32,width,height);
            Mf.Check(input.SetUINT32(in Mf.DefaultStride,checked(width*4)));
            Mf.Check(writer.SetInputMediaType(streamIndex,input,IntPtr.Zero));
            Mf.Check(writer.BeginWriting());
        }
        catch{Dispose();throw;}
        finally{Mf.Release(input);Mf.Release(output);Mf.Release(attributes);}
    }

    private static void Configure(Mf.MediaType type,Guid subtype,int width,int height)
    {
        Mf.Check(type.SetGUID(in Mf.MajorType,Mf.Video));
        Mf.Check(type.SetGUID(in Mf.Subtype,subtype));
        Mf.Check(type.SetUINT32(in Mf.InterlaceMode,2));
        // Width goes in the high 32 bits and height in the low 32 bits, so 640x480 packs as
        // (640<<32)|480.
        Mf.Check(type.SetUINT64(in Mf.FrameSize,((long)width<<32)|(uint)height));
        Mf.Check(type.SetUINT64(in Mf.FrameRate,((long)FramesPerSecond<<32)|1));
        Mf.Check(type.SetUINT64(in Mf.PixelAspectRatio,(1L<<32)|1));
    }

    public void AddFrame(byte[] pixels)
    {
        AssertThread();if(complete||writer is null)throw new InvalidOperationException("Recording is closed.");
        // Allows at most 600 frames, which is 300 seconds at 2 frames per second.
        if(pixels.Length!=frameBytes||FrameCount>=FramesPerSecond*300)throw new InvalidDataException("Invalid frame size or recording duration.");
        Mf.Buffer? buffer=null;Mf.Sample? sample=null;
        try
        {
            Mf.Check(Mf.MFCreateMemoryBuffer(frameBytes,out buffer));
            Mf.Check(buffer.Lock(out nint destination,out _,out _));
            // The buffer is unlocked even if the copy throws.
            try{Marshal.Copy(pixels,0,destination,pixels.Length);}finally{Mf.Check(buffer.Unlock());}
            Mf.Check(buffer.SetCurrentLength(pixels.Length));
            Mf.Check(Mf.MFCreateSample(out sample));
            // The third frame (FrameCount 2) starts at 10,000,000 ticks, which is one second.
            Mf.Check(sample.AddBuffer(buffer));Mf.Check(sample.SetSampleTime(FrameCount*FrameTicks));
            Mf.Check(sample.SetSampleDuration(FrameTicks));
            // FrameCount grows only after WriteSample succeeds, so a failed write does not shift
            // later timestamps.
            Mf.Check(writer.WriteSample(streamIndex,sample));FrameCount++;
        }
        finally{Mf.Release(sample);Mf.Release(buffer);}
    }

    public void Complete()
    {
        AssertThread();if(complete)return;
        if(writer is null||FrameCount==0)throw new InvalidDataException("No MP4 frames were encoded.");
        Mf.Check(writer.FinalizeFile());Mf.Release(writer);writer=null;
        // Flushes the finalized file to disk before its size is read.
        using(var flush=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.None))flush.Flush(true);
        // If the file is over 25 MiB this throws with complete still false and the writer already
        // gone, so a later Complete throws the no-frames error.
        if(Length>25L*1024*1024)throw new InvalidDataException("Recording exceeds its upload limit.");
        complete=true;
    }

    private void AssertThread(){if(Environment.CurrentManagedThreadId!=ownerThread)throw new InvalidOperationException("Use the recording worker thread.");}
    public void Dispose()
    {
        // Releases the writer without finalizing it, and resetting started keeps a repeated
        // Dispose from calling MFShutdown twice.
        AssertThread();Mf.Release(writer);writer=null;
        if(started)
        {
            Mf.MFShutdown();
            started=false;
        }
    }
}
