using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class ServiceUpdatePacker
    {
        internal static string Pack(ServiceUpdate serviceUpdate)
        {
            // A null update yields an empty string, so it adds no terminator.
            if(serviceUpdate == null)
            {
                return "";
            }

            string temp = "";
            temp += serviceUpdate.UpdateId;
            temp += "\u001E";
            temp += Common.ParseUpdateOperationToString(serviceUpdate.UpdateOperation);
            temp += "\u001E";
            temp += serviceUpdate.UpdatePayload;
            string rm = "";
            rm += "\u001E";
            return Common.RemoveUslessSeparator(temp, rm) + "\u001D";
        }

        /// <summary>
        /// Joins the packed updates and skips null elements.
        /// </summary>
        internal static string PackArray(ServiceUpdate[] serviceUpdates)
        {
            string temp = "";
            if(serviceUpdates == null || serviceUpdates.Length == 0)
            {
                return temp;
            }

            for(int i = 0; i < serviceUpdates.Length; i++)
            {
                if(serviceUpdates[i] != null)
                {
                    temp += Pack(serviceUpdates[i]);
                }
            }
            string rm = "";
            rm += "\u001D";
            temp = Common.RemoveUslessSeparator(temp, rm);
            return temp;
        }
    }
}
