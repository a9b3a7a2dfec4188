using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///ReaderType: Front or rear camera reader.
    ///</summary>
    [ComVisible(true), Guid("407F8781-A399-4E0A-84E4-5F231B631DB8")]
    public enum ReaderType
    {
    	NotSet = 0,
    	FrontCamera = 1,
    	RearCamera = 2
    }
}
