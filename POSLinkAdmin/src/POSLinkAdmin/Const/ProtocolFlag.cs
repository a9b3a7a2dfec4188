using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///ProtocolFlag: Protocol the terminal speaks.
    ///</summary>
    [ComVisible(true), Guid("989EBD0A-8FFF-42F3-ADD4-AF63E50DE771")]
    public enum ProtocolFlag
    {
    	NotSet = 0,
    	Generic = 1,
    	Json = 2
    }
}
