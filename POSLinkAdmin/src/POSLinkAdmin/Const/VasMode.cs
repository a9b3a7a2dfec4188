/*
 * Declares a COM-visible enumeration of VAS modes, in which zero means that no mode has been set.
 */
using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///VasMode: 1 = Trial, 2 = Production, 3 = Disable.
    ///</summary>
    [ComVisible(true), Guid("06EFB3E1-65E4-43AD-AD71-C2D6405E1479")]
    public enum VasMode
    {
    	NotSet = 0,
    	Trial = 2,
    	Production = 3,
    	Disable = 4
    }
}
