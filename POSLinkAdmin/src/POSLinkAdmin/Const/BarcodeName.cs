using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///BarcodeName<para/>
    ///Support 7 symbologies of barcode name
    ///</summary>
    [ComVisible(true), Guid("BC6821FD-36B0-45B9-ACEF-5443B8C0B515")]
    public enum BarcodeName
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///CODE39
    	///</summary>
    	Code39 = 1,
    	///<summary>
    	///CODE128
    	///</summary>
    	Code128 = 2,
    	///<summary>
    	///EAN13
    	///</summary>
    	Ean13 = 3,
    	///<summary>
    	///EAN128
    	///</summary>
    	Ean128 = 4,
    	///<summary>
    	///PDF417
    	///</summary>
    	Pdf417 = 5,
    	///<summary>
    	///GRID_MATRIX
    	///</summary>
    	GridMatrix = 6,
    	///<summary>
    	///QR_CODE
    	///</summary>
    	QrCode = 7
    }
}
