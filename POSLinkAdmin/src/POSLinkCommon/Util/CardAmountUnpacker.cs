/*
 * Reads a space-separated string back into a CardAmount, indexes 0 to 19 in the order
 * CardAmountPacker writes them; a null string throws on Split.
 */
using POSLinkAdmin.Util;
using System;

namespace POSLinkCommon.Util
{
    internal class CardAmountUnpacker
    {
        internal static CardAmount Unpack(string strCardAmount)
        {
            CardAmount cardAmount = new CardAmount();

            // Each single space counts as a separator, so "10  5" gives Visa "10", MasterCard ""
            // and Amex "5". Twenty entries are requested because indexes up to 19 are read.
            var cardInfos = Common.FillStringArray(strCardAmount.Split(' '), 20);

            cardAmount.Visa = cardInfos[0];
            cardAmount.MasterCard = cardInfos[1];
            cardAmount.Amex = cardInfos[2];
            cardAmount.Diners = cardInfos[3];
            cardAmount.Discover = cardInfos[4];
            cardAmount.Jcb = cardInfos[5];
            cardAmount.EnRoute = cardInfos[6];
            cardAmount.VisaFleet = cardInfos[7];
            cardAmount.MasterCardFleet = cardInfos[8];
            cardAmount.FleetOne = cardInfos[9];
            cardAmount.Fleetwide = cardInfos[10];
            cardAmount.Fuelman = cardInfos[11];
            cardAmount.Gascard = cardInfos[12];
            cardAmount.Voyager = cardInfos[13];
            cardAmount.WrightExpress = cardInfos[14];
            cardAmount.Extended = cardInfos[15];
            cardAmount.Interac = cardInfos[16];
            cardAmount.Cup = cardInfos[17];
            cardAmount.Maestro = cardInfos[18];
            cardAmount.Sinclair = cardInfos[19];

            return cardAmount;
        }
    }
}
