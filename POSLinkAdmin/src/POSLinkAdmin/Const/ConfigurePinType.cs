using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///ConfigurePINType<para/>
    ///The PIN related operations requested by Cloud.
    ///</summary>
    [ComVisible(true), Guid("A0164B3B-4B8E-4947-A696-30A4B519E630")]
    public enum ConfigurePinType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///ADD_A_NEW_PIN
    	///</summary>
    	AddANewPin = 1,
    	///<summary>
    	///RESET_PIN
    	///</summary>
    	ResetPin = 2,
    	///<summary>
    	///CHANGE_PIN
    	///</summary>
    	ChangePin = 3
    }
}
