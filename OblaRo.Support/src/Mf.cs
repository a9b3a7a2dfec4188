using System.Runtime.InteropServices;

namespace OblaRo.Support;

/// <summary>
/// The Media Foundation calls Mp4H264Writer makes (mfplat.dll, mfreadwrite.dll): start-up, the
/// sink writer, media types, samples and memory buffers, with the attribute and format GUIDs of
/// the Windows SDK headers. Interface methods stand in their vtable order; those the writer never
/// calls keep their slot only.
/// </summary>
internal static class Mf
{
    /// <summary>
    /// Keys and types must equal the SDK values byte for byte; Media Foundation matches keys by
    /// value only.
    /// </summary>
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    /// <summary>
    /// Both 32-bit halves in one UINT64, width high: 1920×1080 is (1920 &lt;&lt; 32) | 1080.
    /// </summary>
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    /// <summary>
    /// Same packing as a ratio, numerator high: 30 fps is (30 &lt;&lt; 32) | 1.
    /// </summary>
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    /// <summary>
    /// Same packing; square pixels are (1 &lt;&lt; 32) | 1.
    /// </summary>
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    /// <summary>
    /// Bits per second.
    /// </summary>
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    /// <summary>
    /// Bytes per row; RGB32 uses four bytes per pixel, so a 1920-wide frame has 7680.
    /// </summary>
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    /// <summary>
    /// A sink writer attribute, read from the Attributes given at creation, not from a media type.
    /// </summary>
    public static readonly Guid DisableThrottling = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");

    /// <summary>
    /// Each successful MFStartup needs a matching MFShutdown.
    /// </summary>
    [DllImport("mfplat.dll")] public static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll")] public static extern int MFShutdown();
    /// <summary>
    /// The size is only an initial capacity; the store grows as items are added.
    /// </summary>
    [DllImport("mfplat.dll")] public static extern int MFCreateAttributes(out Attributes attributes, int size);
    [DllImport("mfplat.dll")] public static extern int MFCreateMediaType(out MediaType type);
    /// <summary>
    /// A new buffer's current length is zero until SetCurrentLength is called after filling it.
    /// </summary>
    [DllImport("mfplat.dll")] public static extern int MFCreateMemoryBuffer(int length, out Buffer buffer);
    [DllImport("mfplat.dll")] public static extern int MFCreateSample(out Sample sample);
    /// <summary>
    /// Unicode because the native URL is a wide string; with a zero byte stream the writer creates
    /// the file at that path and picks the container from its extension.
    /// </summary>
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    public static extern int MFCreateSinkWriterFromURL(string url, IntPtr byteStream, Attributes? attributes, out SinkWriter writer);

    /// <summary>Turns a failing HRESULT into its exception.</summary>
    public static void Check(int result) { if (result < 0) Marshal.ThrowExceptionForHR(result); }

    /// <summary>
    /// Only runtime callable wrappers are released; null and managed objects are ignored. A
    /// released wrapper must not be used again.
    /// </summary>
    public static void Release(object? value) { if (value is not null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value); }

    /// <summary>
    /// Methods follow IUnknown in native order; a missing or moved one shifts every later slot.
    /// </summary>
    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Attributes
    {
        [PreserveSig] int GetItem(in Guid key, IntPtr value);
        [PreserveSig] int GetItemType(in Guid key, out int type);
        [PreserveSig] int CompareItem(in Guid key, IntPtr value, out bool result);
        [PreserveSig] int Compare(IntPtr other, int type, out bool result);
        [PreserveSig] int GetUINT32(in Guid key, out int value);
        [PreserveSig] int GetUINT64(in Guid key, out long value);
        [PreserveSig] int GetDouble(in Guid key, out double value);
        [PreserveSig] int GetGUID(in Guid key, out Guid value);
        [PreserveSig] int GetStringLength(in Guid key, out int length);
        [PreserveSig] int GetString(in Guid key, IntPtr value, int size, out int length);
        [PreserveSig] int GetAllocatedString(in Guid key, out IntPtr value, out int length);
        [PreserveSig] int GetBlobSize(in Guid key, out int size);
        [PreserveSig] int GetBlob(in Guid key, IntPtr value, int size, out int written);
        [PreserveSig] int GetAllocatedBlob(in Guid key, out IntPtr value, out int size);
        [PreserveSig] int GetUnknown(in Guid key, in Guid iid, out IntPtr value);
        [PreserveSig] int SetItem(in Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(in Guid key);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(in Guid key, int value);
        [PreserveSig] int SetUINT64(in Guid key, long value);
        [PreserveSig] int SetDouble(in Guid key, double value);
        [PreserveSig] int SetGUID(in Guid key, in Guid value);
        [PreserveSig] int SetString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [PreserveSig] int SetBlob(in Guid key, IntPtr value, int size);
        [PreserveSig] int SetUnknown(in Guid key, IntPtr value);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out int count);
        [PreserveSig] int GetItemByIndex(int index, out Guid key, IntPtr value);
        [PreserveSig] int CopyAllItems(IntPtr destination);
    }

    /// <summary>
    /// ComImport interfaces do not inherit base slots, so the 30 attribute methods are repeated
    /// before the media-type ones.
    /// </summary>
    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface MediaType
    {
        [PreserveSig] int GetItem(in Guid key, IntPtr value);
        [PreserveSig] int GetItemType(in Guid key, out int type);
        [PreserveSig] int CompareItem(in Guid key, IntPtr value, out bool result);
        [PreserveSig] int Compare(IntPtr other, int type, out bool result);
        [PreserveSig] int GetUINT32(in Guid key, out int value);
        [PreserveSig] int GetUINT64(in Guid key, out long value);
        [PreserveSig] int GetDouble(in Guid key, out double value);
        [PreserveSig] int GetGUID(in Guid key, out Guid value);
        [PreserveSig] int GetStringLength(in Guid key, out int length);
        [PreserveSig] int GetString(in Guid key, IntPtr value, int size, out int length);
        [PreserveSig] int GetAllocatedString(in Guid key, out IntPtr value, out int length);
        [PreserveSig] int GetBlobSize(in Guid key, out int size);
        [PreserveSig] int GetBlob(in Guid key, IntPtr value, int size, out int written);
        [PreserveSig] int GetAllocatedBlob(in Guid key, out IntPtr value, out int size);
        [PreserveSig] int GetUnknown(in Guid key, in Guid iid, out IntPtr value);
        [PreserveSig] int SetItem(in Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(in Guid key);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(in Guid key, int value);
        [PreserveSig] int SetUINT64(in Guid key, long value);
        [PreserveSig] int SetDouble(in Guid key, double value);
        [PreserveSig] int SetGUID(in Guid key, in Guid value);
        [PreserveSig] int SetString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [PreserveSig] int SetBlob(in Guid key, IntPtr value, int size);
        [PreserveSig] int SetUnknown(in Guid key, IntPtr value);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out int count);
        [PreserveSig] int GetItemByIndex(int index, out Guid key, IntPtr value);
        [PreserveSig] int CopyAllItems(IntPtr destination);
        [PreserveSig] int GetMajorType(out Guid type);
        [PreserveSig] int IsCompressedFormat(out bool compressed);
        [PreserveSig] int IsEqual(IntPtr other, out int flags);
        [PreserveSig] int GetRepresentation(Guid representation, out IntPtr value);
        [PreserveSig] int FreeRepresentation(Guid representation, IntPtr value);
    }

    /// <summary>
    /// Same repetition; sample times and durations are in 100-ns units, so one frame at 30 fps
    /// lasts 333,333.
    /// </summary>
    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Sample
    {
        [PreserveSig] int GetItem(in Guid key, IntPtr value);
        [PreserveSig] int GetItemType(in Guid key, out int type);
        [PreserveSig] int CompareItem(in Guid key, IntPtr value, out bool result);
        [PreserveSig] int Compare(IntPtr other, int type, out bool result);
        [PreserveSig] int GetUINT32(in Guid key, out int value);
        [PreserveSig] int GetUINT64(in Guid key, out long value);
        [PreserveSig] int GetDouble(in Guid key, out double value);
        [PreserveSig] int GetGUID(in Guid key, out Guid value);
        [PreserveSig] int GetStringLength(in Guid key, out int length);
        [PreserveSig] int GetString(in Guid key, IntPtr value, int size, out int length);
        [PreserveSig] int GetAllocatedString(in Guid key, out IntPtr value, out int length);
        [PreserveSig] int GetBlobSize(in Guid key, out int size);
        [PreserveSig] int GetBlob(in Guid key, IntPtr value, int size, out int written);
        [PreserveSig] int GetAllocatedBlob(in Guid key, out IntPtr value, out int size);
        [PreserveSig] int GetUnknown(in Guid key, in Guid iid, out IntPtr value);
        [PreserveSig] int SetItem(in Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(in Guid key);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(in Guid key, int value);
        [PreserveSig] int SetUINT64(in Guid key, long value);
        [PreserveSig] int SetDouble(in Guid key, double value);
        [PreserveSig] int SetGUID(in Guid key, in Guid value);
        [PreserveSig] int SetString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [PreserveSig] int SetBlob(in Guid key, IntPtr value, int size);
        [PreserveSig] int SetUnknown(in Guid key, IntPtr value);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out int count);
        [PreserveSig] int GetItemByIndex(int index, out Guid key, IntPtr value);
        [PreserveSig] int CopyAllItems(IntPtr destination);
        [PreserveSig] int GetSampleFlags(out int flags);
        [PreserveSig] int SetSampleFlags(int flags);
        [PreserveSig] int GetSampleTime(out long time);
        [PreserveSig] int SetSampleTime(long time);
        [PreserveSig] int GetSampleDuration(out long duration);
        [PreserveSig] int SetSampleDuration(long duration);
        [PreserveSig] int GetBufferCount(out int count);
        [PreserveSig] int GetBufferByIndex(int index, out Buffer buffer);
        [PreserveSig] int ConvertToContiguousBuffer(out Buffer buffer);
        [PreserveSig] int AddBuffer(Buffer buffer);
        [PreserveSig] int RemoveBufferByIndex(int index);
        [PreserveSig] int RemoveAllBuffers();
        [PreserveSig] int GetTotalLength(out int length);
        [PreserveSig] int CopyToBuffer(Buffer buffer);
    }

    /// <summary>
    /// Lock's pointer stays valid only until Unlock; each successful Lock needs one Unlock.
    /// </summary>
    [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Buffer
    {
        /// <summary>
        /// Reports both the capacity and the bytes now valid.
        /// </summary>
        [PreserveSig] int Lock(out nint data, out int maximumLength, out int currentLength);
        [PreserveSig] int Unlock();
        [PreserveSig] int GetCurrentLength(out int length);
        [PreserveSig] int SetCurrentLength(int length);
        [PreserveSig] int GetMaxLength(out int length);
    }

    /// <summary>
    /// Call order is AddStream, SetInputMediaType, BeginWriting, WriteSample, then FinalizeFile.
    /// </summary>
    [ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface SinkWriter
    {
        /// <summary>
        /// The type given here is the output format; SetInputMediaType then names what samples
        /// carry.
        /// </summary>
        [PreserveSig] int AddStream(MediaType type, out int streamIndex);
        [PreserveSig] int SetInputMediaType(int streamIndex, MediaType type, IntPtr encodingParameters);
        [PreserveSig] int BeginWriting();
        [PreserveSig] int WriteSample(int streamIndex, Sample sample);
        /// <summary>
        /// Timestamp in 100-ns units; marks a gap in the stream where no sample follows.
        /// </summary>
        [PreserveSig] int SendStreamTick(int streamIndex, long timestamp);
        [PreserveSig] int PlaceMarker(int streamIndex, IntPtr context);
        [PreserveSig] int NotifyEndOfSegment(int streamIndex);
        [PreserveSig] int Flush(int streamIndex);
        [PreserveSig] int FinalizeFile();
        [PreserveSig] int GetServiceForStream(int streamIndex, in Guid service, in Guid iid, out IntPtr value);
        [PreserveSig] int GetStatistics(int streamIndex, IntPtr statistics);
    }
}
