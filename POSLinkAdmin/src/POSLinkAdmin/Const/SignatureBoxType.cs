using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///SignatureBoxType: Style of the signature box of a text box screen.
    ///</summary>
    [ComVisible(true), Guid("35AFA312-84A4-4B0F-A053-BC8BEC9756B3")]
    public enum SignatureBoxType
    {
    	NotSet = 0,
    	Box = 1,
    	Line = 2
    }
}
