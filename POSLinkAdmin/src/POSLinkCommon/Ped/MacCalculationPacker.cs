/*
 * Builds the MAC calculation request frame: STX, the command and fixed "1.65" fields, eight
 * FS-separated request fields, then ETX, passed to Common.AddStxAndLrc.
 */
using POSLinkAdmin.Ped;

namespace POSLinkCommon.Ped
{
	internal class MacCalculationPacker
	{
        internal static byte[] Pack(MacCalculationRequest request)
        {
            // The order is input data, encryption bitmap, MAC key slot, work mode, encryption key
            // slot, padding char, MAC key type, then KSN flag. The three enum-like values pass
            // through Common converters and the rest are appended unchanged.
            return Common.AddStxAndLrc("\u0002"
                            + "A84"
                            + "\u001C"
                            + "1.65"
                            + "\u001C"
                            + request.InputData
                            + "\u001C"
                            + request.EncryptionBitmap
                            + "\u001C"
                            + request.MacKeySlot
                            + "\u001C"
                            + Common.ParseMacWorkModeToString(request.MacWorkMode)
                            + "\u001C"
                            + request.EncryptionKeySlot
                            + "\u001C"
                            + request.PaddingChar
                            + "\u001C"
                            + Common.ParseMacCalculationKeyTypeToString(request.MacKeyType)
                            + "\u001C"
                            + Common.ParseKsnFlagToString(request.KsnFlag)
                            + "\u0003"
                            );
        }
	}
}
