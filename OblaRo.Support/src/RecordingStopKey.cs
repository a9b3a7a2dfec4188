/*
 * Registers the global Ctrl+Alt+F10 hotkey on the owner window and calls the stop action when that
 * window receives it. Dispose removes the message hook and releases the registration.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace OblaRo.Support;

/// <summary>Unique global stop shortcut on the Support UI thread.</summary>
sealed class RecordingStopKey:IDisposable {
  [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr window,int id,uint modifiers,uint key);
  [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr window,int id);
  const int Id=0x4753;
  readonly IntPtr window; readonly HwndSource source; readonly Action stop;
  /// <summary>
  /// The owner must already have a window handle; otherwise HwndSource.FromHwnd finds no source and
  /// the constructor throws.
  /// </summary>
  public RecordingStopKey(Window owner,Action stop) {
    this.stop=stop; window=new WindowInteropHelper(owner).Handle;
    source=HwndSource.FromHwnd(window) ?? throw new InvalidOperationException("Support window unavailable.");
    // 0x4003 is Alt, Ctrl and no auto-repeat, and 0x79 is F10. The call fails if another window
    // already holds the combination.
    if(!RegisterHotKey(window,Id,0x4003,0x79))throw new InvalidOperationException("The recording stop shortcut is unavailable.");
    source.AddHook(OnMessage);
  }
  IntPtr OnMessage(IntPtr h,int msg,IntPtr w,IntPtr l,ref bool handled) {
    // 0x0312 is WM_HOTKEY, and wParam carries the id that was registered.
    if(msg==0x0312 && w==Id){stop();handled=true;}
    return IntPtr.Zero;
  }
  public void Dispose(){ source.RemoveHook(OnMessage); UnregisterHotKey(window,Id); }
}
