using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///UploadFlag: 0 = use stored signature data for batch upload, 1 = query the signature for a host reference number.
    ///</summary>
    [ComVisible(true), Guid("316CCFCA-EA45-4757-B747-984F4F1B2B55")]
    public enum UploadFlag
    {
    	NotSet = 0,
    	StoredSignature = 1,
    	QueryByReference = 2
    }
}
