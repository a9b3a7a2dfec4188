using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///EncryptionFlag<para/>
    ///Encryption Flag <para/>
    ///NOT_ENCRYPTED= 1; <para/>
    ///DUKPT_DES_WITH_PIN_METHOD = 2;<para/>
    ///DES_OR_3DES_METHOD = 3;<para/>
    ///VOLTAGE_E2EE = 4
    ///</summary>
    [ComVisible(true), Guid("5DD458A8-ECDA-4BFE-88EE-2D25700B9E63")]
    public enum EncryptionFlag
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///NOT_ENCRYPTED
    	///</summary>
    	NotEncrypted = 1,
    	///<summary>
    	///DUKPT_DES_WITH_PIN_METHOD
    	///</summary>
    	DukptDesWithPinMethod = 2,
    	///<summary>
    	///DES_OR_TDES_METHOD
    	///</summary>
    	DesOrTdesMethod = 3,
    	///<summary>
    	///VOLTAGE_E2EE
    	///</summary>
    	VoltageE2ee = 4
    }
}
