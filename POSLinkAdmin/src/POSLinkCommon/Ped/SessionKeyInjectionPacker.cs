/*
 * Builds the session key injection request frame: STX, the command and fixed "1.65" fields, seven
 * FS-separated request fields, then ETX, passed to Common.AddStxAndLrc.
 */
using POSLinkAdmin.Ped;

namespace POSLinkCommon.Ped
{
	internal class SessionKeyInjectionPacker
	{
        internal static byte[] Pack(SessionKeyInjectionRequest request)
        {
            // The fields run source key type, source index, destination key type, destination
            // index, destination value, check mode, then check buffer. Only the destination key
            // type and check mode go through Common converters; the source key type is appended as
            // given.
            return Common.AddStxAndLrc("\u0002"
                            + "A82"
                            + "\u001C"
                            + "1.65"
                            + "\u001C"
                            + request.SourceKeyType
                            + "\u001C"
                            + request.SourceKeyIndex
                            + "\u001C"
                            + Common.ParseDestinationKeyTypeToString(request.DestinationKeyType)
                            + "\u001C"
                            + request.DestinationKeyIndex
                            + "\u001C"
                            + request.DestinationKeyValue
                            + "\u001C"
                            + Common.ParseCheckModeToString(request.CheckMode)
                            + "\u001C"
                            + request.CheckBuffer
                            + "\u0003"
                            );

        }
    }
}
