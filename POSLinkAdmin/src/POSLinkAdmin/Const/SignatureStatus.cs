using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///SignatureStatus: Whether the customer signed on a text box screen.
    ///</summary>
    [ComVisible(true), Guid("7C864229-F4B7-4F21-A3F6-BF2D6559BB86")]
    public enum SignatureStatus
    {
    	NotSet = 0,
    	NotSigned = 1,
    	Signed = 2
    }
}
