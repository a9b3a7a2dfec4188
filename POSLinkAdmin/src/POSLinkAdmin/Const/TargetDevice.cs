using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///TargetDevice: Device a file is meant for.
    ///</summary>
    [ComVisible(true), Guid("D80624BB-1F04-4F5B-9F7C-2DF859B22204")]
    public enum TargetDevice
    {
    	NotSet = 0,
    	Terminal = 1,
    	Pinpad = 2
    }
}
