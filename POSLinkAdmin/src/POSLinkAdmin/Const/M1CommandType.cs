using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///M1CommandType<para/>
    ///Type of M1 command following ISO14443 protocol.
    ///</summary>
    [ComVisible(true), Guid("0F9065D0-7B03-491E-A43E-3990035382AA")]
    public enum M1CommandType
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///Read
    	///</summary>
    	Read = 1,
    	///<summary>
    	///Write
    	///</summary>
    	Write = 2,
    	///<summary>
    	///Operate with an increment value
    	///</summary>
    	OperateWithIncreaseValue = 3,
    	///<summary>
    	///Operate with an decrement value
    	///</summary>
    	OperateWithDecreaseValue = 4,
    	///<summary>
    	///Operate with backup
    	///</summary>
    	OperateWithBackupValue = 5,
    	///<summary>
    	///Read the serial number
    	///</summary>
    	ReadTheSerialNumber = 6
    }
}
