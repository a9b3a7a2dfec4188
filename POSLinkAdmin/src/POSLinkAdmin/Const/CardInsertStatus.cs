using System.Runtime.InteropServices;
namespace POSLinkAdmin.Const
{

    ///<summary>
    ///CardInsertStatus<para/>
    ///The insert card status of card reader<para/>
    ///NO_CARD_INSERTED: no card is inserted<para/>
    ///CARD_INSERTED: card inserted<para/>
    ///EMV_CARD_INSERTED: chip card inserted
    ///</summary>
    [ComVisible(true), Guid("9EB2B522-C36A-431E-810A-DAC60D66D074")]
    public enum CardInsertStatus
    {
    	///<summary>
    	///NOT_SET
    	///</summary>
    	NotSet = 0,
    	///<summary>
    	///NO_CARD_INSERTED
    	///</summary>
    	NoCardInserted = 1,
    	///<summary>
    	///EMV_CARD_INSERTED
    	///</summary>
    	EmvCardInserted = 2,
    	///<summary>
    	///CARD_INSERTED
    	///</summary>
    	CardInserted = 3
    }
}
