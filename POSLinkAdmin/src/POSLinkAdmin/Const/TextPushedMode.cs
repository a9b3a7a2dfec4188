using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///TextPushedMode: How pushed text is placed on the screen.
    ///</summary>
    [ComVisible(true), Guid("EF10D2C6-422D-4500-B901-3A215926F1D5")]
    public enum TextPushedMode
    {
    	NotSet = 0,
    	Replace = 1,
    	Append = 2
    }
}
