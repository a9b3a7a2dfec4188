using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///CardholderVerificationMethod<para/>
    ///Instruct peripherals how to check cardholder's identity once this transaction requested, 
    ///by PIN, signed receipt, etc.<para/>
    ///FAIL_CVM_PROCESSING: if CVM processing fails, treat the transaction as failed<para/>
    ///PLAINTEXT_OFFLINE_PIN_VERIFICATION: process the checkout by PIN, Pin Block data will not be encrypted<para/>
    ///ONLINE_PIN: process the checkout by PIN, Pin Block data will be encrypted<para/>
    ///PLAINTEXT_OFFLINE_PIN_VERIFICATION_AND_SIGNATURE: process the checkout by PIN(Pin Block data  will not be encrypted) 
    ///only if the PIN-CVM-code is SELECTED and succeeds; 
    ///fallback to signature CVM-code if the PIN-CVM-code is NOT SELECTED.<para/>
    ///ENCIPHERED_OFFLINE_PIN_VERIFICATION: process the checkout by PIN, Pin Block data will be encrypted<para/>
    ///ENCIPHERED_OFFLINE_PIN_VERIFICATION_AND_SIGNATURE: process the checkout by PIN(Pin Block data will be encrypted) 
    ///only if the PIN-CVM-code is SELECTED and succeeds; 
    ///fallback to signature CVM-code if the PIN-CVM-code is NOT SELECTED.<para/>
    ///SIGNATURE: process the checkout by signature, instruct driver to print receipt if needed.<para/>
    ///NO_CVM_REQUIRED: no need to verify cardholder’s identity, approve Contactless transaction of value <= 
    ///floor limit(if applicable)<para/>
    ///ON_DEVICE_CVM: process the checkout based on EMV2.2 requirements
    ///</summary>
    [ComVisible(true), Guid("06B66235-CFE3-4426-B1C2-F5CD66F2F175")]
    public enum CardholderVerificationMethod
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///FAIL_CVM_PROCESSING
    	///</summary>
    	FailCvmProcessing = 1,
    	///<summary>
    	///PLAINTEXT_OFFLINE_PIN_VERIFICATION
    	///</summary>
    	PlaintextOfflinePinVerification = 2,
    	///<summary>
    	///ONLINE_PIN
    	///</summary>
    	OnlinePin = 3,
    	///<summary>
    	///PLAINTEXT_OFFLINE_PIN_VERIFICATION_AND_SIGNATURE
    	///</summary>
    	PlaintextOfflinePinAndSignature = 4,
    	///<summary>
    	///ENCIPHERED_OFFLINE_PIN_VERIFICATION
    	///</summary>
    	EncipheredOfflinePinVerification = 5,
    	///<summary>
    	///ENCIPHERED_OFFLINE_PIN_VERIFICATION_AND_SIGNATURE
    	///</summary>
    	EncipheredOfflinePinVerificationAndSignature = 6,
    	///<summary>
    	///SIGNATURE
    	///</summary>
    	Signature = 7,
    	///<summary>
    	///NO_CVM_REQUIRED
    	///</summary>
    	NoCvmRequired = 8,
    	///<summary>
    	///ON_DEVICE_CVM
    	///</summary>
    	OnDeviceCvm = 9
    }
}
