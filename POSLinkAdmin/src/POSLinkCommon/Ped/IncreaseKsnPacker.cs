/*
 * Builds the KSN increase request frame with the same layout as the PED information request: the
 * key type goes through Common.ParseKeyTypeToString and the key slot is given as is, under its own
 * command field.
 */
using POSLinkAdmin.Ped;

namespace POSLinkCommon.Ped
{
	internal class IncreaseKsnPacker
	{
        internal static byte[] Pack(IncreaseKsnRequest request)
        {
            return Common.AddStxAndLrc("\u0002"
                            + "A88"
                            + "\u001C"
                            + "1.65"
                            + "\u001C"
                            + Common.ParseKeyTypeToString(request.KeyType)
                            + "\u001C"
                            + request.KeySlot
                            + "\u0003"
                            );

        }
	}
}
