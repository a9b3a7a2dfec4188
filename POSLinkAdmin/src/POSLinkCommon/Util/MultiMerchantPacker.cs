/*
 * Writes a MultiMerchant as the US-separated MM_ID= and MM_NAME= pairs that
 * AdditionalInfoRspSplitForAdmin reads. It gives "" for null and leaves out any empty value.
 */
using System;

namespace POSLinkCommon.Util
{
    internal class MultiMerchantPacker
    {
        internal static string Pack(POSLinkAdmin.Util.MultiMerchant multiMerchant)
        {
            if (multiMerchant == null)
                return "";

            string message = "";
            if (!string.IsNullOrEmpty(multiMerchant.MultiMerchantId))
            {
                message += "MM_ID=";
                message += multiMerchant.MultiMerchantId;
                message += "\u001F";
            }

            if (!string.IsNullOrEmpty(multiMerchant.MultiMerchantName))
            {
                message += "MM_NAME=";
                message += multiMerchant.MultiMerchantName;
                message += "\u001F";
            }

            // This drops the trailing US. Id 7 and name Shop give "MM_ID=7", a US, then
            // "MM_NAME=Shop"; neither value gives "".
            if (message.EndsWith("\u001F", StringComparison.Ordinal))
                message = message.Substring(0, message.Length - 1);
            return message;
        }
    }
}
