using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///HardKey<para/>
    ///The physical keys without displayed content
    ///</summary>
    [ComVisible(true), Guid("1B267BFD-A4AF-4BFA-9A51-2F1514900CF9")]
    public enum HardKey
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///KEY_0
    	///</summary>
    	Key0 = 1,
    	///<summary>
    	///KEY_1
    	///</summary>
    	Key1 = 2,
    	///<summary>
    	///KEY_2
    	///</summary>
    	Key2 = 3,
    	///<summary>
    	///KEY_3
    	///</summary>
    	Key3 = 4,
    	///<summary>
    	///KEY_4
    	///</summary>
    	Key4 = 5,
    	///<summary>
    	///KEY_5
    	///</summary>
    	Key5 = 6,
    	///<summary>
    	///KEY_6
    	///</summary>
    	Key6 = 7,
    	///<summary>
    	///KEY_7
    	///</summary>
    	Key7 = 8,
    	///<summary>
    	///KEY_8
    	///</summary>
    	Key8 = 9,
    	///<summary>
    	///KEY_9
    	///</summary>
    	Key9 = 10,
    	///<summary>
    	///KEY_CLEAR
    	///</summary>
    	Clear = 11,
    	///<summary>
    	///KEY_CANCEL
    	///</summary>
    	Cancel = 12,
    	///<summary>
    	///KEY_OK
    	///</summary>
    	Ok = 13
    }
}
