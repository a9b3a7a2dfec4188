using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///BatchReportPrintFlag<para/>
    ///batch report print flag: SUMMARY or FULL.
    ///</summary>
    [ComVisible(true), Guid("540229C7-2FBC-485E-B8DA-B210ABC28134")]
    public enum BatchReportPrintFlag
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///SUMMARY
    	///</summary>
    	Summary = 1,
    	///<summary>
    	///FULL
    	///</summary>
    	Full = 2
    }
}
