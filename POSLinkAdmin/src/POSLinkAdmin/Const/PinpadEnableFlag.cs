using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///PinpadEnableFlag <para/>
    ///BinCode : "000c192c"
    ///</summary>
    [ComVisible(true), Guid("3791B93F-F79E-4A45-B9EA-5335E99D3960")]
    public enum PinpadEnableFlag
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///NOT_ALLOWED
    	///</summary>
    	NotAllowed = 1,
    	///<summary>
    	///ALLOWED
    	///</summary>
    	Allowed = 2
    }
}
