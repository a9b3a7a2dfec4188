using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///EndTap<para/>
    ///Whether Terminate the current transaction when card removed. <para/>
    ///by default, flow goes back to Select AID screen if app list include more than 1 application; <para/>
    ///otherwise go back to swipe/insert card or tap card directly<para/>
    ///</summary>
    [ComVisible(true), Guid("D1C986CF-BB85-4FEE-BA00-804C3BA3C836")]
    public enum EndTap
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
    	///STOP_TAP_SESSION
    	///</summary>
    	StopTapSession = 2
    }
}
