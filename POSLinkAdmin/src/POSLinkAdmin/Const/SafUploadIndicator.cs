using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///SafUploadIndicator: SAF upload indicator on auto upload: 0 = Display, 1 = Not display.
    ///</summary>
    [ComVisible(true), Guid("BC6FCA71-379F-4B7B-96F5-3E9DD8FF60C6")]
    public enum SafUploadIndicator
    {
    	NotSet = 0,
    	Display = 1,
    	NotDisplay = 2
    }
}
