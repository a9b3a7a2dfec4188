using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///Security: 0 = No security enabled, 1 = WAM and XCBF role assertion token (RAT).
    ///</summary>
    [ComVisible(true), Guid("DA54ED76-C5AC-485E-A687-F8C2124BD1BA")]
    public enum Security
    {
    	NotSet = 0,
    	NoSecurity = 1,
    	RoleAssertionToken = 2
    }
}
