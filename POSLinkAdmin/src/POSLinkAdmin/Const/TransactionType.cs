using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///TransactionType: Payment transaction type; the member names are the ones the terminal client calls.
    ///</summary>
    [ComVisible(true), Guid("453F6C78-F40B-4074-BB7D-C29B2E2FE4DA")]
    public enum TransactionType
    {
    	NotSet = 0,
    	SALE = 1,
    	RETURN = 2,
    	AUTH = 3,
    	PRIOR_AUTH = 4,
    	VOID = 5,
    	BALANCE_INQUIRY = 6
    }
}
