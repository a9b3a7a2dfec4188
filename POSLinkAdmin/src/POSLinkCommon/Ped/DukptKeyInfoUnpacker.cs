/*
 * Turns one comma-separated DUKPT key entry such as "slot,ksn,kcv" into a DukptKeyInformation with
 * KeySlot, Ksn and Kcv in that order; a null entry gives null.
 */
using POSLinkAdmin.Ped;

namespace POSLinkCommon.Ped
{
    internal class DukptKeyInfoUnpacker
    {
        internal static DukptKeyInformation Unpack(string msg)
        {
            var dukptKeyUnpacker = new DukptKeyInformation();
            if (msg == null)
            {
                return null;
            }
            var fieldValues = Common.FillStringArray(msg.Split(','), 3);
            dukptKeyUnpacker.KeySlot = fieldValues[0];
            dukptKeyUnpacker.Ksn = fieldValues[1];
            dukptKeyUnpacker.Kcv = fieldValues[2];
            return dukptKeyUnpacker;
        }
    }
}
