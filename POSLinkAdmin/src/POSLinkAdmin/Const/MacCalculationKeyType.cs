using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///MacCalculationKeyType<para/>
    ///Design for the MAC key type needed for the MAC calculation.
    ///</summary>
    [ComVisible(true), Guid("2A806890-594A-4515-9001-08C1E80A6070")]
    public enum MacCalculationKeyType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///Tak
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
    	///AES_192_DUKPT_KEY
    	///</summary>
    	Aes192DukptKey = 4,
    	///<summary>
    	///AES_256_DUKPT_KEY
    	///</summary>
    	Aes256DukptKey = 5
    }
}
