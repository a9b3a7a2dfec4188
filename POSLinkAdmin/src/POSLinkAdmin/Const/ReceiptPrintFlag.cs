using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///ReceiptPrintFlag: Whether the receipt is printed.
    ///</summary>
    [ComVisible(true), Guid("97650389-3F5F-4848-B898-6F5CC669DF6A")]
    public enum ReceiptPrintFlag
    {
    	NotSet = 0,
    	NoPrint = 1,
    	Print = 2
    }
}
