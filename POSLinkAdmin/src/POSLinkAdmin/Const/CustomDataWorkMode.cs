using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///CustomDataWorkMode<para/>
    ///The work mode for the DES or Triple DES algorithm in the Custom Data operation.
    ///</summary>
    [ComVisible(true), Guid("9E51720B-D8B8-49A1-A192-3ED767CFEDD2")]
    public enum CustomDataWorkMode
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///DES_OR_TDES_ECB
    	///</summary>
    	DesOrTdesEcb = 1,
    	///<summary>
    	///DES_OR_TDES_CBC
    	///</summary>
    	DesOrTdesCbc = 2
    }
}
