using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///BarcodeType<para/>
    ///1D or 2D or 3D barcode,3D barcode not supported yet
    ///</summary>
    [ComVisible(true), Guid("064B4143-E155-4874-B6E2-12309D5ABAC0")]
    public enum BarcodeType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///QR_CODE
    	///</summary>
    	QrCode = 1,
    	///<summary>
    	///2D_BARCODE
    	///</summary>
    	TwoDimensionalBarcode = 2,
    	///<summary>
    	///3D_BARCODE
    	///</summary>
    	ThreeDimensionalBarcode = 3
    }
}
