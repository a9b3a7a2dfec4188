using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///PPSE auto select FailOver<para/>
    ///Whether terminal automatically use the first APP in field C1,<para/>
    ///if the SELECT OSE AID fails (EMV2.3 Spec)<para/>
    ///stop VAS and do payment directly: skip VAS<para/>
    ///</summary>
    [ComVisible(true), Guid("B1739671-13BE-4932-B96F-70F57A276714")]
    public enum OseToPpse
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///NORMAL_FLOW
    	///</summary>
    	NormalFlow = 1,
    	///<summary>
    	///STOP_VAS_AND_DO_PAYMENT_DIRECTLY
    	///</summary>
    	StopVasAndDoPaymentDirectly = 2
    }
}
