using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///PasswordType<para/>
    ///There are two Password Types: Password A and B
    ///</summary>
    [ComVisible(true), Guid("75E0AD27-6D7C-46BC-B611-042D7D769548")]
    public enum PasswordType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///PasswordTypeA
    	///</summary>
    	AType = 1,
    	///<summary>
    	///PasswordTypeB
    	///</summary>
    	BType = 2
    }
}
