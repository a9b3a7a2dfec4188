using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///KsnFlag<para/>
    ///KSN Flag <para/>
    ///Non_INCREASE<para/>
    ///Increase 1
    ///</summary>
    [ComVisible(true), Guid("56EF0798-F002-4740-A659-7D5C86F4E55F")]
    public enum KsnFlag
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///NOT increase
    	///</summary>
    	NotIncrease = 1,
    	///<summary>
    	///INCREASE
    	///</summary>
    	Increase = 2
    }
}
