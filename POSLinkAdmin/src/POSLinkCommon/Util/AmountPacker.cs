/*
 * Joins the seven amounts of an AmountRequest with US in a fixed order: transaction, tip, cash
 * back, merchant fee, tax, fuel, service fee. A null request gives "".
 */
using POSLinkAdmin.Util;

namespace POSLinkCommon.Util
{
    internal class AmountPacker
    {
        internal static string Pack(AmountRequest request)
        {
            if (request == null)
                return "";
            string msg = "";
            msg += request.TransactionAmount;
            msg += "\u001F";
            msg += request.TipAmount;
            msg += "\u001F";

            msg += request.CashBackAmount;
            msg += "\u001F";

            msg += request.MerchantFee;
            msg += "\u001F";

            msg += request.TaxAmount;
            msg += "\u001F";

            msg += request.FuelAmount;
            msg += "\u001F";

            msg += request.ServiceFee;

            // Every separator is written first, so empty amounts keep their positions before
            // Common.RemoveUslessSeparator runs on the result.
            msg = Common.RemoveUslessSeparator(msg, "\u001F");
            return msg;
        }
    }
}
