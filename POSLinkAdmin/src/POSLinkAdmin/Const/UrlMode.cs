using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///UrlMode: 0 = Classic, 1 = vCloud.
    ///</summary>
    [ComVisible(true), Guid("EFF40CAD-272C-41DE-BB79-07E8AAFDF7D4")]
    public enum UrlMode
    {
    	/// <summary>
    	/// NotSet is the zero an unassigned field holds. The numbers are COM-visible, so keep them.
    	/// </summary>
    	NotSet = 0,
    	Classic = 1,
    	VCloud = 2
    }
}
