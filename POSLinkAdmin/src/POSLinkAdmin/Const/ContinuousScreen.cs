using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///Continuous screen<para/>
    ///Goes to different screen after error message;
    ///</summary>
    [ComVisible(true), Guid("67820E62-28BA-40D0-B245-0B199B3F308F")]
    public enum ContinuousScreen
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///DEFAULT
    	///</summary>
    	Default = 1,
    	///<summary>
    	///NOT_GO_TO_IDLE_SCREEN
    	///</summary>
    	NotGoToIdleScreen = 2
    }
}
