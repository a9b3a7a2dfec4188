using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///InputType<para/>
    ///The input type of the input text.<para/>
    ///NEED_INPUT: Characters and numbers<para/>
    ///NEED_INPUT_NUMBER: Only numbers<para/>
    ///NEED_INPUT_DATE: mm/dd/yyyy<para/>
    ///NEED_INPUT_TIME: hh:mm:ss<para/>
    ///NEED_INPUT_CURRENCY: 0.00<para/>
    ///NEED_INPUT_PASSWORD: Software Keypad Only allow numbers<para/>
    ///NEED_INPUT_PHONE: 888-8888-8888<para/>
    ///NEED_INPUT_SS: 888-88-8888
    ///</summary>
    [ComVisible(true), Guid("F4662171-A6BB-4E8C-AC12-A71E5E861C1E")]
    public enum InputType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///NEED_INPUT
    	///</summary>
    	AlphaNumeric = 1,
    	///<summary>
    	///NEED_INPUT_NUMBER
    	///</summary>
    	Numeric = 2,
    	///<summary>
    	///NEED_INPUT_DATE
    	///</summary>
    	Date = 3,
    	///<summary>
    	///NEED_INPUT_TIME
    	///</summary>
    	Time = 4,
    	///<summary>
    	///NEED_INPUT_CURRENCY
    	///</summary>
    	Currency = 5,
    	///<summary>
    	///NEED_INPUT_PASSWORD
    	///</summary>
    	Password = 6,
    	///<summary>
    	///NEED_INPUT_PHONE
    	///</summary>
    	PhoneNumber = 7,
    	///<summary>
    	///NEED_INPUT_SS
    	///</summary>
    	SocialSecurity = 8
    }
}
