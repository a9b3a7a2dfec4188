using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///ServiceState: State of one service-usage entry.
    ///</summary>
    [ComVisible(true), Guid("CB09C624-EA01-4014-A540-7438FA5E862F")]
    public enum ServiceState
    {
    	NotSet = 0,
    	Active = 1,
    	Inactive = 2
    }
}
