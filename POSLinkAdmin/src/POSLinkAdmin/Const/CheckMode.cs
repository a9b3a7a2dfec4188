using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///CheckMode<para/>
    ///check the Key Check Value（KCV）of the DE2 data block in the reply command to get <para/>
    ///whether the wrapping key and wrapped desKey is correct.
    ///</summary>
    [ComVisible(true), Guid("DCBC06EE-9C47-41F2-8C14-B4DCA8E6144B")]
    public enum CheckMode
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///NO_KCV_CHECK
    	///</summary>
    	NoKcvCheck = 1,
    	///<summary>
    	///DES_OR_TDES_ENCRYPTION_AND_CHECK_KCV
    	///</summary>
    	DesOrTdesEncryptionAndCheckKcv = 2
    }
}
