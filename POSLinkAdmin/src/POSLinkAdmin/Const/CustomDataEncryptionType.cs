using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///CustomDataEncryptionType<para/>
    ///The encryption algorithm for the Custom Data operation.
    ///</summary>
    [ComVisible(true), Guid("9107FAB0-A374-4518-A2FE-D944212D6E3D")]
    public enum CustomDataEncryptionType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///DES_OR_TDES
    	///</summary>
    	DesOrTdes = 1
    }
}
