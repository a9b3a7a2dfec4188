using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///MacWorkMode<para/>
    ///Design for the work mode in MAC calculation.
    ///</summary>
    [ComVisible(true), Guid("8A39C016-B385-4E49-B6B8-AD700EA18D39")]
    public enum MacWorkMode
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///ANSI-X9.9
    	///</summary>
    	AnsiX99 = 1,
    	///<summary>
    	///Hypercom Fast Mode
    	///</summary>
    	HypercomFastMode = 2,
    	///<summary>
    	///ANSI-X9.19
    	///</summary>
    	AnsiX919 = 3,
    	///<summary>
    	///SHA1
    	///</summary>
    	Sha1 = 4,
    	///<summary>
    	///SHA256
    	///</summary>
    	Sha256 = 5
    }
}
