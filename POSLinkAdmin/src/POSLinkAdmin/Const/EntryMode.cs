using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///EntryMode<para/>
    ///Entry Mode in PosLink Driver, it includes : MANUAL, SWIPE,CONTACTLESS,LASER_SCANNER,CHIP or CHIP_SWIPE<para/>
    /// and for android/Celero Series only: FRONT_CAMERA, REAR_CAMERA
    ///</summary>
    [ComVisible(true), Guid("81E85842-DB71-488B-BFC6-3035DA5512FE")]
    public enum EntryMode
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///MANUAL
    	///</summary>
    	Manual = 1,
    	///<summary>
    	///SWIPE
    	///</summary>
    	Swipe = 2,
    	///<summary>
    	///CONTACTLESS
    	///</summary>
    	Contactless = 3,
    	///<summary>
    	///LASER_SCANNER
    	///</summary>
    	LaserScanner = 4,
    	///<summary>
    	///CHIP
    	///</summary>
    	Chip = 5,
    	///<summary>
    	///CHIP_SWIPE
    	///</summary>
    	ChipFallBackSwipe = 6,
    	///<summary>
    	///FRONT_CAMERA
    	///</summary>
    	FrontCamera = 7,
    	///<summary>
    	///REAR_CAMERA
    	///</summary>
    	RearCamera = 8
    }
}
