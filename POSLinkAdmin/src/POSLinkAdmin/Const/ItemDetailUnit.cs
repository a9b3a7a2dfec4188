using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///ItemDetailUnit
    ///</summary>
    [ComVisible(true), Guid("89319823-A446-43EF-8249-A097330CABDF")]
    public enum ItemDetailUnit
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///PER_ITEM
    	///</summary>
    	PerItem = 1,
    	///<summary>
    	///PER_POUND
    	///</summary>
    	PerPound = 2,
    	///<summary>
    	///PER_FOOT
    	///</summary>
    	PerFoot = 3
    }
}
