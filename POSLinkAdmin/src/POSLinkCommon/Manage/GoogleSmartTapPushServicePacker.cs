using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class GoogleSmartTapPushServicePacker
    {
        internal static string Pack(GoogleSmartTapPushService googleSmartTapPushService)
        {
            if(googleSmartTapPushService == null)
            {
                return "";
            }
            string temp = "";
            // Security comes first here, while in GoogleSmartTapPacker the capability bitmap
            // leads, so the two layouts differ.
            temp += Common.ParseSecurityToString(googleSmartTapPushService.Security);
            temp += "\u001F";
            temp += GoogleSmartTapCapBitmapPacker.Pack(googleSmartTapPushService.GoogleSmartTapCap);
            temp += "\u001F";
            temp += googleSmartTapPushService.CollectId;
            temp += "\u001F";
            temp += ServiceUsagePacker.PackArray(googleSmartTapPushService.GoogleServiceUsage);
            temp += "\u001F";
            temp += ServiceUpdatePacker.PackArray(googleSmartTapPushService.GoogleServiceUpdate);
            temp += "\u001F";
            temp += NewServicePacker.PackArray(googleSmartTapPushService.GoogleNewService);
            temp += "\u001F";
            temp += Common.ParseEndTapToString(googleSmartTapPushService.EndTap);

            string rm = "";
            rm += "\u001F";
            return Common.RemoveUslessSeparator(temp, rm);
        }
    }
}
