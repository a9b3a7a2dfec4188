using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///InputTextType<para/>
    ///Determine whether need to show the input text or not.
    ///</summary>
    [ComVisible(true), Guid("7ACF2123-27FF-4770-87A8-E795DF1BD73F")]
    public enum InputTextType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///NO_INPUT_TEXT
    	///</summary>
    	NoInputText = 1,
    	///<summary>
    	///SHOW_INPUT_TEXT
    	///</summary>
    	ShowInputText = 2
    }
}
