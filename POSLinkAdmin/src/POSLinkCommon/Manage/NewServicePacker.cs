using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class NewServicePacker
    {
        internal static string Pack(NewService newService)
        {
            if(newService == null)
            {
                return "";
            }

            string temp = "";
            temp += Common.ParseNewServiceTypeToString(newService.Type);
            temp += "\u001E";
            temp += newService.Title;
            temp += "\u001E";
            temp += newService.Url;
            string rm = "";
            rm += "\u001E";
            return Common.RemoveUslessSeparator(temp, rm) + "\u001D";
        }

        internal static string PackArray(NewService[] newServices)
        {
            string temp = "";
            if(newServices == null || newServices.Length == 0)
            {
                return temp;
            }

            for(int i = 0; i < newServices.Length; i++)
            {
                // Null entries are skipped, so they leave no empty record.
                if(newServices[i] != null)
                {
                    temp += Pack(newServices[i]);
                }
            }
            string rm = "";
            rm += "\u001D";
            temp = Common.RemoveUslessSeparator(temp, rm);
            return temp;
        }
    }
}
