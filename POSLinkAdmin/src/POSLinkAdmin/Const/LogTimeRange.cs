using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///LogTimeRange<para/>
    ///Detecting log time range.
    ///</summary>
    [ComVisible(true), Guid("915CE6F0-F208-40D9-8BF2-A42B428D3D8A")]
    public enum LogTimeRange
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///SEVEN_CALENDAR_DAYS
    	///</summary>
    	SevenCalendarDays = 1,
    	///<summary>
    	///FOURTEEN_CALENDAR_DAYS
    	///</summary>
    	FourteenCalendarDays = 2,
    	///<summary>
    	///THIRTY_CALENDAR_DAYS
    	///</summary>
    	ThirtyCalendarDays = 3
    }
}
