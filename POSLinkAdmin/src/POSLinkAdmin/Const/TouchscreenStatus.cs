using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///TouchscreenStatus: Whether the terminal has a touchscreen.
    ///</summary>
    [ComVisible(true), Guid("7DA7F4BC-9E8F-48A4-9A69-E4F9FDA01357")]
    public enum TouchscreenStatus
    {
    	NotSet = 0,
    	NoTouchscreen = 1,
    	Touchscreen = 2
    }
}
