using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///PinpadTypeFlag: Which pinpad takes manual entry.
    ///</summary>
    [ComVisible(true), Guid("8C851541-4EB4-4981-BC99-A5942F32EFAF")]
    public enum PinpadTypeFlag
    {
    	NotSet = 0,
    	Internal = 1,
    	External = 2
    }
}
