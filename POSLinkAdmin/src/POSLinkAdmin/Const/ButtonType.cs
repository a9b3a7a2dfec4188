using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///ButtonType
    ///</summary>
    [ComVisible(true), Guid("1783B08E-AF2C-4081-867A-F32A70CEE793")]
    public enum ButtonType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///RADIO_BUTTON
    	///</summary>
    	RadioButton = 1,
    	///<summary>
    	///CHECK_BOX
    	///</summary>
    	CheckBox = 2
    }
}
