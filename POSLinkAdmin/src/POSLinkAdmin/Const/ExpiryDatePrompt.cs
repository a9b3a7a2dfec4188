using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///ExpiryDatePrompt<para/>
    ///Card expiry date prompt?
    ///</summary>
    [ComVisible(true), Guid("45D37098-0BA9-46C7-816A-0B3D51E23006")]
    public enum ExpiryDatePrompt
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///NOT_NEEDED
    	///</summary>
    	NotNeeded = 1,
    	///<summary>
    	///PROMPT_FOR_MANUAL_ENTRY_ONLY
    	///</summary>
    	PromptForManualEntryOnly = 2
    }
}
