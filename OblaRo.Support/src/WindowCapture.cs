/*
 * Lists top-level windows that belong to one authorized executable and carry a ready property,
 * then records one of them to MP4 at 1280x720, about two frames per second. Checks before and
 * after each screen copy confirm the window is still trusted, foreground, not minimized, free of
 * display affinity, unchanged in bounds and revision, and not overlapped. Otherwise the frame is
 * written solid black. No window qualifies until SetAuthorizedExecutable has accepted a path.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace OblaRo.Support;

/// <summary>
/// ToString returns Title, so lists and combo boxes display the title.
/// </summary>
internal sealed record CaptureTarget(IntPtr Handle,string Title){ public override string ToString()=>Title; }

/// <summary>GDI recorder for the authorized application's unobscured foreground window.</summary>
static class WindowCapture {
  const int Width=1280,Height=720;
  static string? authorizedExecutable;
  delegate bool EnumCallback(IntPtr window,IntPtr parameter);
  [DllImport("user32.dll")] static extern bool EnumWindows(EnumCallback callback,IntPtr parameter);
  [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
  [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr GetProp(IntPtr window,string name);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window,out uint processId);
  [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] static extern bool GetWindowDisplayAffinity(IntPtr window,out uint affinity);
  [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window,out RectNative rectangle);
  [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr window);
  [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window,IntPtr dc);
  [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
  [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr dc,int width,int height);
  [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc,IntPtr value);
  [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr value);
  [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
  [DllImport("gdi32.dll")] static extern bool PatBlt(IntPtr dc,int x,int y,int width,int height,uint operation);
  [DllImport("gdi32.dll")] static extern bool StretchBlt(IntPtr target,int x,int y,int width,int height,
    IntPtr source,int sx,int sy,int sw,int sh,uint operation);
  public static void SetAuthorizedExecutable(string? executable) {
    // The value is cleared first, so a rejected or empty path also withdraws any earlier
    // authorization.
    authorizedExecutable=null;
    if(string.IsNullOrWhiteSpace(executable))return;
    // Appending the separator makes the prefix test require a real subfolder, so a sibling such as
    // "Program FilesX" does not match.
    string exe=Path.GetFullPath(executable),programFiles=Path.GetFullPath(
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).TrimEnd(Path.DirectorySeparatorChar)+
        Path.DirectorySeparatorChar;
    if(exe.StartsWith(programFiles,StringComparison.OrdinalIgnoreCase) &&
       Path.GetFileName(exe).Equals("OblaRo.JALTAVIK.exe",StringComparison.OrdinalIgnoreCase))
      authorizedExecutable=exe;
  }
  public static IReadOnlyList<CaptureTarget> Targets() {
    var result=new List<CaptureTarget>();
    // Older builds and session 0 get an empty list.
    if(Environment.OSVersion.Version.Build<19041 ||
       System.Diagnostics.Process.GetCurrentProcess().SessionId==0)return result;
    // The title embeds the handle in hex; for example, handle 0x1A2B becomes "OblaRo — 1A2B".
    EnumWindows((window,_)=>{if(TrustedWindow(window))result.Add(new CaptureTarget(window,$"OblaRo — {window.ToInt64():X}"));return true;},IntPtr.Zero);
    return result;
  }
  static bool TrustedWindow(IntPtr window) {
    // The ready property must hold exactly 1.
    if(!IsWindowVisible(window) || GetProp(window,"OblaRo.Support.CaptureReady.v1")!=1)return false;
    GetWindowThreadProcessId(window,out uint processId);
    try{
      // Reading MainModule can throw for inaccessible processes, and the catch turns that into
      // false.
      using var process=System.Diagnostics.Process.GetProcessById((int)processId);
      string? executable=process.MainModule?.FileName;
      return authorizedExecutable!=null &&
             process.SessionId==System.Diagnostics.Process.GetCurrentProcess().SessionId &&
             string.Equals(executable,authorizedExecutable,StringComparison.OrdinalIgnoreCase);
    }catch{return false;}
  }
  static bool Safe(IntPtr window,out RectNative rectangle) {
    rectangle=default;
    // Affinity 0 means no display affinity is set. The rectangle must also have positive width and
    // height.
    return TrustedWindow(window) && GetForegroundWindow()==window && !IsIconic(window) && GetWindowDisplayAffinity(window,out uint affinity) &&
      affinity==0 && GetWindowRect(window,out rectangle) && rectangle.Right>rectangle.Left &&
      rectangle.Bottom>rectangle.Top;
  }
  public static Task<int> RecordAsync(CaptureTarget target,string path,int maxSeconds,
      CancellationToken token,Action<int> progress) {
    if(maxSeconds<1 || maxSeconds>300)throw new InvalidDataException();
    using var writer=new Mp4H264Writer(path,Width,Height);
    int capturedFrames=0; var stopwatch=System.Diagnostics.Stopwatch.StartNew();
    // With maxSeconds=10 the loop writes at most 20 frames, and it stops early after 10 s of wall
    // time or on cancellation.
    for(int i=0;i<maxSeconds*2 && stopwatch.Elapsed.TotalSeconds<maxSeconds && !token.IsCancellationRequested;i++){
      var bytes=Frame(target.Handle,out bool captured);
      // Size is checked before each add, so one more frame may be appended after crossing 24 MiB
      // only if the check ran just before the crossing.
      if(writer.Length>24L*1024*1024)break;
      writer.AddFrame(bytes);
      if(captured) capturedFrames++;
      progress((int)stopwatch.Elapsed.TotalSeconds);
      // Frame i targets (i+1)×500 ms. If it finishes at 1700 ms, the loop waits 300 ms; when
      // behind, it waits 0. A signalled wait handle means cancellation.
      var wait=TimeSpan.FromMilliseconds(Math.Max(0,((i+1)*500)-stopwatch.Elapsed.TotalMilliseconds));
      if(token.WaitHandle.WaitOne(wait))break;
    }
    // With no frames, the writer is disposed without Complete.
    if(writer.FrameCount>0)writer.Complete();
    // Black frames are not counted. The work runs synchronously despite the Task return type.
    return Task.FromResult(capturedFrames);
  }
  static byte[] Frame(IntPtr window,out bool captured) {
    captured=false; IntPtr screen=GetDC(IntPtr.Zero); if(screen==IntPtr.Zero)throw new IOException("Screen capture unavailable.");
    IntPtr memory=CreateCompatibleDC(screen), bitmap=CreateCompatibleBitmap(screen,Width,Height), old=IntPtr.Zero;
    try{
      if(memory==IntPtr.Zero||bitmap==IntPtr.Zero)throw new IOException("Screen capture unavailable.");
      // 0x000042 is BLACKNESS, so every frame starts solid black.
      old=SelectObject(memory,bitmap); PatBlt(memory,0,0,Width,Height,0x000042);
      IntPtr revision=GetProp(window,"OblaRo.Support.CaptureRevision.v1");
      // The revision is read before the copy so it can be compared afterwards.
      if(revision.ToInt64()>0L && Safe(window,out var bounds) && !Occluded(window,bounds)) {
        int sourceWidth=bounds.Right-bounds.Left,sourceHeight=bounds.Bottom-bounds.Top;
        // Scaling preserves aspect. For example, 1920x1080 scales by 0.667 to 1280x720 at (0,0),
        // and 800x600 scales by 1.2 to 960x720 at (160,0).
        double scale=Math.Min((double)Width/sourceWidth,(double)Height/sourceHeight);
        int outputWidth=(int)(sourceWidth*scale),outputHeight=(int)(sourceHeight*scale);
        // 0x00CC0020 is SRCCOPY.
        captured=StretchBlt(memory,(Width-outputWidth)/2,(Height-outputHeight)/2,outputWidth,outputHeight,
          screen,bounds.Left,bounds.Top,sourceWidth,sourceHeight,0x00CC0020);
        // Any change during the copy discards it by blacking out the frame again.
        if(!Safe(window,out var changed) || !bounds.Equals(changed) || revision!=GetProp(window,"OblaRo.Support.CaptureRevision.v1") ||
           Occluded(window,changed)) {
          PatBlt(memory,0,0,Width,Height,0x000042);
          captured=false;
        }
      }
      var source=System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bitmap,IntPtr.Zero,Int32Rect.Empty,System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
      source.Freeze(); var converted=new System.Windows.Media.Imaging.FormatConvertedBitmap(source,System.Windows.Media.PixelFormats.Bgr32,null,0);
      // The result is 1280×720×4 = 3,686,400 bytes of Bgr32 with a stride of 5120.
      byte[] result=new byte[Width*Height*4]; converted.CopyPixels(result,Width*4,0); return result;
    }finally{ if(old!=IntPtr.Zero)SelectObject(memory,old); if(bitmap!=IntPtr.Zero)DeleteObject(bitmap); if(memory!=IntPtr.Zero)DeleteDC(memory); ReleaseDC(IntPtr.Zero,screen); }
  }
  static bool Occluded(IntPtr target,RectNative bounds) {
    bool obscured=false;
    EnumWindows((window,_)=>{
      // Enumeration stops at the target, so only windows listed before it, those above it in
      // z-order, can count as occluding.
      if(window==target)return false;
      if(IsWindowVisible(window) && GetWindowRect(window,out var other) && other.Left<bounds.Right &&
         other.Right>bounds.Left && other.Top<bounds.Bottom && other.Bottom>bounds.Top){
        obscured=true; return false;
      }
      return true;
    },IntPtr.Zero);
    return obscured;
  }
  /// <summary>
  /// Field order matches the Win32 RECT filled by GetWindowRect.
  /// </summary>
  struct RectNative{ public int Left,Top,Right,Bottom; }
}
