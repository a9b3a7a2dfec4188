using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///LineItemAction<para/>
    ///How Driver operate LineItems<para/>
    ///ADD: Add new LineItems<para/>
    ///UPDATE: Replace LineItems with same index but doesn't affect others<para/>
    ///DELETE: Delete items with same index
    ///</summary>
    [ComVisible(true), Guid("13178230-35EE-46F4-88D8-264CBF63ADC7")]
    public enum LineItemAction
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///ADD
    	///</summary>
    	Add = 1,
    	///<summary>
    	///UPDATE
    	///</summary>
    	Update = 2,
    	///<summary>
    	///DELETE
    	///</summary>
    	Delete = 3
    }
}
