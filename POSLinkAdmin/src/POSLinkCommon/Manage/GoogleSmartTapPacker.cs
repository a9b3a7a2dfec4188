using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class GoogleSmartTapPacker
    {
        internal static string Pack(GoogleSmartTap googleSmartTap)
        {
            if(googleSmartTap == null)
            {
                return "";
            }
            string temp = "";
            // The nested bitmap packers return empty strings for null members, so the subfield
            // positions stay fixed.
            temp += GoogleSmartTapCapBitmapPacker.Pack(googleSmartTap.GoogleSmartTapCap);
            temp += "\u001F";
            temp += googleSmartTap.CollectId;
            temp += "\u001F";
            temp += googleSmartTap.StoreLocalId;
            temp += "\u001F";
            temp += googleSmartTap.TerminalId;
            temp += "\u001F";
            temp += googleSmartTap.MerchantName;
            temp += "\u001F";
            temp += googleSmartTap.MerchantCategory;
            temp += "\u001F";
            temp += GoogleServiceTypeBitmapPacker.Pack(googleSmartTap.ServiceType);
            temp += "\u001F";
            temp += Common.ParseSecurityToString(googleSmartTap.Security);
            temp += "\u001F";
            temp += Common.ParseEndTapToString(googleSmartTap.EndTap);
            temp += "\u001F";
            temp += Common.ParseOseToPpseToString(googleSmartTap.OseToPpse);

            string rm = "";
            rm += "\u001F";
            return Common.RemoveUslessSeparator(temp, rm);
        }
    }
}
