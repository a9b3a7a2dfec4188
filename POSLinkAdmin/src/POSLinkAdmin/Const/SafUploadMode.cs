using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///SafUploadMode: 0 = Modify, 1 = upload all SAF at once.
    ///</summary>
    [ComVisible(true), Guid("1287F049-64BD-4F82-BD41-3F4E407E292E")]
    public enum SafUploadMode
    {
    	NotSet = 0,
    	Modify = 1,
    	UploadAll = 2
    }
}
