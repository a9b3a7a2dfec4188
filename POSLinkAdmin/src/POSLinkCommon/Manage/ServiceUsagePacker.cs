using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class ServiceUsagePacker
    {
        internal static string Pack(ServiceUsage serviceUsage)
        {
            // A null usage yields an empty string, so it adds no terminator.
            if(serviceUsage == null)
            {
                return "";
            }

            string temp = "";
            temp += serviceUsage.UsageId;
            temp += "\u001E";
            temp += Common.ParseServiceStateToString(serviceUsage.State);
            temp += "\u001E";
            temp += serviceUsage.Title;
            temp += "\u001E";
            temp += serviceUsage.Describe;
            string rm = "";
            rm += "\u001E";
            return Common.RemoveUslessSeparator(temp, rm) + "\u001D";
        }

        /// <summary>
        /// Joins the packed usages and skips null elements.
        /// </summary>
        internal static string PackArray(ServiceUsage[] serviceUsages)
        {
            string temp = "";
            if(serviceUsages == null || serviceUsages.Length == 0)
            {
                return temp;
            }

            for(int i = 0; i < serviceUsages.Length; i++)
            {
                if(serviceUsages[i] != null)
                {
                    temp += Pack(serviceUsages[i]);
                }
            }
            string rm = "";
            rm += "\u001D";
            temp = Common.RemoveUslessSeparator(temp, rm);
            return temp;
        }
    }
}
