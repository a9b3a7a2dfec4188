/*
 * Frames a payload request: STX, then the command and fixed "1.65" fields split by FS, then the
 * Payload text as UTF-8 bytes through Common.EncryptBase64Data, then ETX, all handed to
 * Common.AddStxAndLrc.
 */
using POSLinkAdmin.Payload;
using System.Text;

namespace POSLinkCommon.Payload
{
    internal class PayloadPacker
    {
        internal static byte[] Pack(PayloadRequest request)
        {
            return Common.AddStxAndLrc("\u0002"
                        + "X00"
                        + "\u001C"
                        + "1.65"
                        + "\u001C"
                        + Common.EncryptBase64Data(Encoding.UTF8.GetBytes(request.Payload))
                        + "\u0003"
                        );

        }
    }
}
