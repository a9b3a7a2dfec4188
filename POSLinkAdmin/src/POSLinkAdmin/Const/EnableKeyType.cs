using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///Whether POSLink APP needs to use virtual button to enable hard keys<para/>
    ///such as VK_ENTER event.
    ///</summary>
    [ComVisible(true), Guid("8D6ABD12-D6BF-4258-B0D9-0E8D399FA0E9")]
    public enum EnableKeyType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///Enable virtual button (Software) and hard key simultaneously.
    	///</summary>
    	EnableVirtualButtonAndHardKeys = 1,
    	///<summary>
    	///Enable Hard Key only
    	///</summary>
    	EnableHardKeyOnly = 2
    }
}
