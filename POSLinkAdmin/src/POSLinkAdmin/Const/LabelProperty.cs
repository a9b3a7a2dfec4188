using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///LabelProperty<para/>
    ///UNCHECKED: placeholder<para/>
    ///CHECKED: indicator showing this button's been selected by user
    ///</summary>
    [ComVisible(true), Guid("3E965CB7-4600-4F84-A3D9-28863F119DB7")]
    public enum LabelProperty
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///UNCHECKED
    	///</summary>
    	Unchecked = 1,
    	///<summary>
    	///CHECKED
    	///</summary>
    	Checked = 2
    }
}
