using System;

namespace POSLinkCommon.Device
{
    /// <summary>
    /// Pack function to pack CardInsertDetectionRequest into byte[] with STX and LRC
    /// </summary>
    /// <returns>protocol string which contain request data.</returns>
    class CardInsertDetectionPacker
    {
        /// <summary>
        /// Takes no input; the message is only the command code and "1.65".
        /// </summary>
        internal static byte[] Pack()
        {
            // With no parameters, "1.65" is followed directly by ETX.
            String ins = "";
            ins += Common.STX;
            ins += "A64";
            ins += Common.FS;
            ins += "1.65";
            ins += Common.ETX;

            return Common.AddStxAndLrc(ins);
        }
    }
}
