using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///service interface name<para/>
    ///Table 1 Defined Service Interface Names
    ///</summary>
    [ComVisible(true), Guid("FCE9FBFA-E91E-45FF-BDBC-8ECB47BA5E15")]
    public enum NewServiceType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///UNSPECIFIED ("unspecified") 
    	///</summary>
    	Unspecified = 1,
    	///<summary>
    	///VALUABLE ("valuable")
    	///</summary>
    	Valuable = 2,
    	///<summary>
    	///RECEIPT ("receipt")
    	///</summary>
    	Receipt = 3,
    	///<summary>
    	///SURVEY ("survey")
    	///</summary>
    	Survey = 4,
    	///<summary>
    	///GOODS ("goods")
    	///</summary>
    	Goods = 5,
    	///<summary>
    	///SIGNUP ("signup")
    	///</summary>
    	Signup = 6
    }
}
