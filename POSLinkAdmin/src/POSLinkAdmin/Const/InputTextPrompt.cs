using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///InputTextPrompt<para/>
    ///The title shows above the input text area.
    ///</summary>
    [ComVisible(true), Guid("D7636A6C-4497-4D5A-96E5-89DE3B6C4C4C")]
    public enum InputTextPrompt
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///ENTER_AMOUNT
    	///</summary>
    	EnterAmount = 1,
    	///<summary>
    	///ENTER_POINTS
    	///</summary>
    	EnterPoints = 2,
    	///<summary>
    	///ENTER_TABLE_NUMBER
    	///</summary>
    	EnterTableNumber = 3,
    	///<summary>
    	///ENTER_THE_NUMBER_OF_GUESTS
    	///</summary>
    	EnterTheNumberOfGuests = 4,
    	///<summary>
    	///ENTER_ORDER_NUMBER
    	///</summary>
    	EnterOrderNumber = 5,
    	///<summary>
    	///ENTER_TICKET_NUMBER
    	///</summary>
    	EnterTicketNumber = 6,
    	///<summary>
    	///ENTER_VOUCHER_NUMBER
    	///</summary>
    	EnterVoucherNumber = 7,
    	///<summary>
    	///ENTER_AUTH_CODE
    	///</summary>
    	EnterAuthCode = 8,
    	///<summary>
    	///ENTER_TIP
    	///</summary>
    	EnterTip = 9,
    	///<summary>
    	///ENTER_CASH_BACK
    	///</summary>
    	EnterCashBack = 10,
    	///<summary>
    	///ENTER_MERCHANT_FEE
    	///</summary>
    	EnterMerchantFee = 11,
    	///<summary>
    	///ENTER_SURCHARGE_FEE
    	///</summary>
    	EnterSurchargeFee = 12,
    	///<summary>
    	///ENTER_YOUR_ADDRESS
    	///</summary>
    	EnterYourAddress = 13,
    	///<summary>
    	///ENTER_YOUR_ZIP_CODE
    	///</summary>
    	EnterYourZipCode = 14,
    	///<summary>
    	///ENTER_CUSTOMER_CODE
    	///</summary>
    	EnterCustomerCode = 15,
    	///<summary>
    	///ENTER_PO
    	///</summary>
    	EnterPoNumber = 16,
    	///<summary>
    	///ENTER_DESTINATION_ZIP
    	///</summary>
    	EnterDestinationZip = 17,
    	///<summary>
    	///ENTER_PRODUCT_DESCRIPTION
    	///</summary>
    	EnterProductDescription = 18,
    	///<summary>
    	///ENTER_MERCHANT_TAX_ID
    	///</summary>
    	EnterMerchantTaxId = 19,
    	///<summary>
    	///ENTER_TAX_AMOUNT
    	///</summary>
    	EnterTaxAmount = 20,
    	///<summary>
    	///ENTER_TAX_EXEMPT_ID
    	///</summary>
    	EnterTaxExemptId = 21,
    	///<summary>
    	///ENTER_REFERENCE_NUMBER
    	///</summary>
    	EnterReferenceNumber = 22,
    	///<summary>
    	///ENTER_PHONE_NUMBER
    	///</summary>
    	EnterPhoneNumber = 23,
    	///<summary>
    	///ENTER_SOCIAL_SECURITY_NUMBER
    	///</summary>
    	EnterSocialSecurity = 24,
    	///<summary>
    	///ENTER_USER_NAME
    	///</summary>
    	EnterUserName = 25,
    	///<summary>
    	///ENTER_CUSTOMER_SERVICE_PHONE
    	///</summary>
    	EnterCustomerServicePhone = 26,
    	///<summary>
    	///ENTER_ORIGINAL_TRANSACTION_DATE
    	///</summary>
    	EnterOriginalTransactionDate = 27,
    	///<summary>
    	///ENTER_ORIGINAL_TRANSACTION_TIME
    	///</summary>
    	EnterOriginalTransactionTime = 28,
    	///<summary>
    	///ENTER_DATE
    	///</summary>
    	EnterDate = 29,
    	///<summary>
    	///ENTER_TIME
    	///</summary>
    	EnterTime = 30,
    	///<summary>
    	///ENTER_PASSWORD
    	///</summary>
    	EnterPassword = 31
    }
}
