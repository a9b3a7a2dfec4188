/*
 * Builds an MJPEG AVI in the given stream. The constructor writes the headers with zero
 * placeholders for sizes and frame counts and remembers where each one sits. AddFrame appends each
 * JPEG as a chunk and records its offset. Dispose writes the idx1 index, patches the placeholders
 * and closes the output stream.
 */
using System.IO;
using System.Text;

namespace OblaRo.Support;

internal sealed class MjpegAviWriter : IDisposable
{
    private readonly BinaryWriter writer;
    private readonly List<(uint Offset,uint Size)> index=[];
    /// <summary>
    /// These are the placeholder positions that Dispose fills in, and idx1 offsets are measured
    /// from moviTypeAt.
    /// </summary>
    private readonly long totalFramesAt,streamFramesAt,moviSizeAt,moviTypeAt;
    private bool closed;
    public long Length=>writer.BaseStream.Length;
    public int FrameCount=>index.Count;

    public MjpegAviWriter(Stream output,int width,int height)
    {
        writer=new(output,Encoding.ASCII,false);
        Four("RIFF");writer.Write(0);Four("AVI ");Four("LIST");
        long hs=writer.BaseStream.Position;writer.Write(0);Four("hdrl");
        // A value of 500000 microseconds per frame gives 2 frames per second, which matches the
        // rate 2 over scale 1 in the stream header.
        Four("avih");writer.Write(56);writer.Write(500000);writer.Write(0);writer.Write(0);writer.Write(16);
        totalFramesAt=writer.BaseStream.Position;writer.Write(0);writer.Write(0);writer.Write(1);writer.Write(width*height*3);writer.Write(width);writer.Write(height);for(int i=0;i<4;i++)writer.Write(0);
        Four("LIST");long strl=writer.BaseStream.Position;writer.Write(0);Four("strl");
        Four("strh");writer.Write(56);Four("vids");Four("MJPG");writer.Write(0);writer.Write((short)0);writer.Write((short)0);writer.Write(0);writer.Write(1);writer.Write(2);writer.Write(0);
        streamFramesAt=writer.BaseStream.Position;writer.Write(0);writer.Write(width*height*3);writer.Write(-1);writer.Write(0);writer.Write((short)0);writer.Write((short)0);writer.Write((short)width);writer.Write((short)height);
        Four("strf");writer.Write(40);writer.Write(40);writer.Write(width);writer.Write(height);writer.Write((short)1);writer.Write((short)24);Four("MJPG");writer.Write(width*height*3);writer.Write(0);writer.Write(0);writer.Write(0);writer.Write(0);
        // Each LIST size counts only the bytes after its own size field, hence the minus 4.
        Patch(strl,(int)(writer.BaseStream.Position-strl-4));Patch(hs,(int)(writer.BaseStream.Position-hs-4));
        Four("LIST");moviSizeAt=writer.BaseStream.Position;writer.Write(0);moviTypeAt=writer.BaseStream.Position;Four("movi");
    }

    public void AddFrame(byte[] jpeg)
    {
        // Rejects any frame past the 240th, any JPEG under 4 or over 2,000,000 bytes, and any
        // frame that would push the file past 24 MiB.
        if(closed||index.Count>=240||jpeg.Length<4||jpeg.Length>2_000_000||Length+jpeg.Length>24L*1024*1024)throw new InvalidDataException("Support video limit reached.");
        uint offset=checked((uint)(writer.BaseStream.Position-moviTypeAt));
        // An odd-sized chunk gets one pad byte so the next chunk starts on an even offset, so a
        // 1001-byte JPEG takes 8+1001+1 = 1010 bytes.
        Four("00dc");writer.Write(jpeg.Length);writer.Write(jpeg);if((jpeg.Length&1)!=0)writer.Write((byte)0);
        index.Add((offset,(uint)jpeg.Length));
    }

    private void Four(string text)=>writer.Write(Encoding.ASCII.GetBytes(text));
    private void Patch(long at,int value)
    {
        // Seeks back to overwrite and then returns to the end so later writes keep appending.
        long end=writer.BaseStream.Position;writer.BaseStream.Position=at;writer.Write(value);writer.BaseStream.Position=end;
    }

    public void Dispose()
    {
        // A second call does nothing, and once closed is set, AddFrame refuses further frames.
        if(closed)return;closed=true;
        Patch(moviSizeAt,checked((int)(writer.BaseStream.Position-moviSizeAt-4)));
        Four("idx1");writer.Write(index.Count*16);
        // Each 16-byte entry holds the chunk id, flags 16 (key frame), the offset and the size.
        foreach(var item in index){Four("00dc");writer.Write(16);writer.Write(item.Offset);writer.Write(item.Size);}
        // The RIFF size at byte 4 excludes the 8-byte RIFF header itself.
        Patch(totalFramesAt,index.Count);Patch(streamFramesAt,index.Count);Patch(4,checked((int)writer.BaseStream.Length-8));
        writer.Flush();if(writer.BaseStream is FileStream fs)fs.Flush(true);
        writer.Dispose();
    }
}
