using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///UpdateOperation: Operation of one service-update entry.
    ///</summary>
    [ComVisible(true), Guid("C1C530C2-BB1F-416D-9C6B-7A0EADAD2158")]
    public enum UpdateOperation
    {
    	NotSet = 0,
    	Add = 1,
    	Update = 2,
    	Delete = 3
    }
}
