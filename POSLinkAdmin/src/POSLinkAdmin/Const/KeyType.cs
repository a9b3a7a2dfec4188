using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///KeyType<para/>
    ///There are 4 Key types<para/>
    ///MASTER KEY<para/>
    ///SESSION KEY<para/>
    ///DES_DUKPT KEY<para/>
    ///AES_DUKPT KEY
    ///</summary>
    [ComVisible(true), Guid("98ED48A3-FBC8-4702-B1A1-91226B4E3B5C")]
    public enum KeyType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///MASTER_KEY
    	///</summary>
    	MasterKey = 1,
    	///<summary>
    	///SESSION_KEY
    	///</summary>
    	SessionKey = 2,
    	///<summary>
    	///DES_DUKPT_KEY
    	///</summary>
    	DesDukptKey = 3,
    	///<summary>
    	///AES_DUKPT_KEY
    	///</summary>
    	AesDukptKey = 4
    }
}
