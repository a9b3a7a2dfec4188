using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///EdcType<para/>
    ///EDC Type, Credit, Debit, EBT, Gift, Loyalty card,CASH,QR,or Other.
    ///</summary>
    [ComVisible(true), Guid("2B06D1C2-C7AF-40E9-B5C7-6A857E3C2641")]
    public enum EdcType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///ALL
    	///</summary>
    	All = 1,
    	///<summary>
    	///CREDIT
    	///</summary>
    	Credit = 2,
    	///<summary>
    	///DEBIT
    	///</summary>
    	Debit = 3,
    	///<summary>
    	///EBT
    	///</summary>
    	Ebt = 4,
    	///<summary>
    	///GIFT
    	///</summary>
    	Gift = 5,
    	///<summary>
    	///LOYALTY
    	///</summary>
    	Loyalty = 6,
    	///<summary>
    	///CASH
    	///</summary>
    	Cash = 7,
    	///<summary>
    	///QR
    	///</summary>
    	QrPayment = 8,
    	///<summary>
    	///OTHER
    	///</summary>
    	Other = 9
    }
}
