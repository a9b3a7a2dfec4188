using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///MacKeyType<para/>
    ///MAC calculation key type.
    ///</summary>
    [ComVisible(true), Guid("5886B8A4-098F-402F-9735-EE396C65917B")]
    public enum MacKeyType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///TAK
    	///</summary>
    	Tak = 1,
    	///<summary>
    	///DES_DUKPT_KEY
    	///</summary>
    	DesDukptKey = 2,
    	///<summary>
    	///AES_DUKPT_KEY
    	///</summary>
    	AesDukptKey = 3,
    	///<summary>
    	///Hmac key
    	///</summary>
    	Hmac = 4,
    	///<summary>
    	///AES_192_DUKPT_KEY
    	///</summary>
    	Aes192DukptKey = 5,
    	///<summary>
    	///AES_256_DUKPT_KEY
    	///</summary>
    	Aes256DukptKey = 6
    }
}
