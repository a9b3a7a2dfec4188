using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///VasResponseCode: Result of a VAS read.
    ///</summary>
    [ComVisible(true), Guid("BCD85465-B5AA-4606-98E7-B0CABC375B68")]
    public enum VasResponseCode
    {
    	NotSet = 0,
    	Success = 1,
    	NoData = 2,
    	Failed = 3
    }
}
