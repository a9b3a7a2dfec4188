using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///DestinationKeyType<para/>
    ///3 types of destination key.
    ///</summary>
    [ComVisible(true), Guid("C29A87B7-3F77-4E7D-9C40-0A42FB9DE9C8")]
    public enum DestinationKeyType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///TPK
    	///</summary>
    	Tpk = 1,
    	///<summary>
    	///TAK
    	///</summary>
    	Tak = 2,
    	///<summary>
    	///TDK
    	///</summary>
    	Tdk = 3
    }
}
