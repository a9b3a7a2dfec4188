using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///AppActivated<para/>
    ///Licensed app is activated or not.
    ///</summary>
    [ComVisible(true), Guid("CA5CB489-F471-4BB0-804A-7B360648F127")]
    public enum AppActivated
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///ACTIVATED
    	///</summary>
    	Activated = 1,
    	///<summary>
    	///NOT_ACTIVATED
    	///</summary>
    	NotActivated = 2
    }
}
