using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///PinpadType: Which pinpad shows the screen: the terminal itself or an external pinpad.
    ///</summary>
    [ComVisible(true), Guid("4F53B004-5042-4352-9DD5-5350632D714F")]
    public enum PinpadType
    {
    	NotSet = 0,
    	Internal = 1,
    	External = 2
    }
}
