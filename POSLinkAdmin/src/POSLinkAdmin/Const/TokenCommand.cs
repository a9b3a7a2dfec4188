using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///TokenCommand: Token administrative command.
    ///</summary>
    [ComVisible(true), Guid("54DAB6E7-DB66-43F7-879F-41A95FDB6D7E")]
    public enum TokenCommand
    {
    	/// <summary>
    	/// NotSet is the zero an unassigned field holds. The numbers are COM-visible, so keep them.
    	/// </summary>
    	NotSet = 0,
    	Add = 1,
    	Update = 2,
    	Delete = 3,
    	Query = 4
    }
}
