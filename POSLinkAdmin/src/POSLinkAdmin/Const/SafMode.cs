using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///SafMode: 0 = Enable / Auto upload, 1 = Disable, 2 = Offline mode (out of coverage area).
    ///</summary>
    [ComVisible(true), Guid("67E428A4-B8F0-4659-AB65-786109355092")]
    public enum SafMode
    {
    	NotSet = 0,
    	Enable = 1,
    	Disable = 2,
    	Offline = 3
    }
}
