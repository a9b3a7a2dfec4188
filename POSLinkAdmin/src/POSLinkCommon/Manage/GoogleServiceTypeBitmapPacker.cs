/*
 * Turns a GoogleServiceTypeBitmap into the flag string for the service-type subfield that
 * GoogleSmartTapPacker writes. A null bitmap yields an empty string.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class GoogleServiceTypeBitmapPacker
    {
        internal static string Pack(GoogleServiceTypeBitmap googleServiceTypeBitmap)
        {
            string temp = "";
            if(googleServiceTypeBitmap == null)
            {
                return "";
            }


            // Flags are written in declaration order, each through Common.ParseBoolToString with
            // false as the second argument.
            temp += Common.ParseBoolToString(googleServiceTypeBitmap.AllServices, false);
            temp += Common.ParseBoolToString(googleServiceTypeBitmap.AllServicesExceptPpse, false);
            temp += Common.ParseBoolToString(googleServiceTypeBitmap.Ppse, false);
            temp += Common.ParseBoolToString(googleServiceTypeBitmap.Loyalty, false);
            temp += Common.ParseBoolToString(googleServiceTypeBitmap.Offer, false);
            temp += Common.ParseBoolToString(googleServiceTypeBitmap.GiftCard1, false);
            temp += Common.ParseBoolToString(googleServiceTypeBitmap.PrivateLabelCard, false);
            temp += Common.ParseBoolToString(googleServiceTypeBitmap.CloudBasedWallet, false);
            temp += Common.ParseBoolToString(googleServiceTypeBitmap.MobileMarketingPlatform, false);
            temp += Common.ParseBoolToString(googleServiceTypeBitmap.WalletCustomer, false);
            // Pads on the right with '0' up to 16 characters. For example, if each of the ten
            // calls yields one character, six zeros are added. A longer string is returned
            // untruncated.
            if(temp.Length < 16)
            {
                var x = 16 - temp.Length;
                for(int i = 0; i < x; i++)
                {
                    temp += "0";
                }
            }
            return temp;
        }
    }
}
