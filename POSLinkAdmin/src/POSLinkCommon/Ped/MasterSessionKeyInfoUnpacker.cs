/*
 * Turns one comma-separated master or session key entry such as "slot,kcv" into a
 * MasterSessionKeyInformation with KeySlot then Kcv. A null entry gives null, and only the first
 * two comma fields are read.
 */
using POSLinkAdmin.Ped;

namespace POSLinkCommon.Ped
{
    internal class MasterSessionKeyInfoUnpacker
    {
        internal static MasterSessionKeyInformation Unpack(string msg)
        {
            var masterSessionKeyInfo = new MasterSessionKeyInformation();
            if (msg == null)
            {
                return null;
            }
            var fieldValues = Common.FillStringArray(msg.Split(','), 2);
            masterSessionKeyInfo.KeySlot = fieldValues[0];
            masterSessionKeyInfo.Kcv = fieldValues[1];
            return masterSessionKeyInfo;
        }
    }
}
