using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class ApplePayVasPacker
    {
        /// <summary>
        /// Pack ApplePayVas
        /// </summary>
        /// <param name="applePayVas">Necessary for Set application payment service(vCloud backend mode of operation)</param>
        internal static string Pack(ApplePayVas applePayVas)
        {
            if(applePayVas == null)
            {
                return "";
            }

            // The packed order is MerchantId, UrlMode, Url, KeyFileMapping, which differs from the
            // declaration order in ApplePayVas.
            string temp = "";
            temp += applePayVas.MerchantId;
            temp += "\u001F";
            temp += Common.ParseUrlModeToString(applePayVas.UrlMode);
            temp += "\u001F";
            temp += applePayVas.Url;
            temp += "\u001F";
            temp += PackKeyFileMapping(applePayVas.KeyFileMapping);

            string rm = "";
            rm += "\u001F";
            return Common.RemoveUslessSeparator(temp, rm);
        }

        /// <summary>
        /// Joins the entries with '#', so {"a","b"} gives "a#b". A null or empty array gives "".
        /// </summary>
        internal static string PackKeyFileMapping(string[] msg)
        {
            if(msg == null || msg.Length == 0)
                return "";

            return string.Join("#", msg);
        }
    }
}
