/*
 * Builds the PED information request frame: STX, the command and fixed "1.65" fields, the key type
 * through Common.ParseKeyTypeToString and the key slot as given, FS-separated, then ETX into
 * Common.AddStxAndLrc.
 */
using POSLinkAdmin.Ped;

namespace POSLinkCommon.Ped
{
	internal class GetPedInfoPacker
	{
        internal static byte[] Pack(GetPedInformationRequest request)
        {
            return Common.AddStxAndLrc("\u0002"
                            + "A86"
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
