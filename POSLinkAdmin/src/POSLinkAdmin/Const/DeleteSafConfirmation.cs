using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///DeleteSafConfirmation<para/>
    ///Whether prompt to confirm to delete
    ///</summary>
    [ComVisible(true), Guid("2C80BF31-5380-4F6D-A62C-E925B3FA4956")]
    public enum DeleteSafConfirmation
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///WITH_PROMPT
    	///</summary>
    	WithPrompt = 1,
    	///<summary>
    	///WITHOUT_PROMPT
    	///</summary>
    	WithoutPrompt = 2
    }
}
