using POSLinkAdmin.Device;
using System;

namespace POSLinkCommon.Device
{
    /// <summary>
    /// Pack function to pack CameraScanRequest into byte[] with STX and LRC
    /// </summary>
    /// <param name="cameraScanReq">CameraScanRequest needs to be sent.</param>
    /// <returns>protocol string which contain request data.</returns>
    class CameraScanPacker
    {
        internal static byte[] Pack(CameraScanRequest cameraScanReq)
        {
            // Fields are read by position: reader type, then timeout, with ETX right after and no
            // trailing FS.
            String ins = "";
            ins += Common.STX;
            ins += "A70";
            ins += Common.FS;
            ins += "1.65";
            ins += Common.FS;
            ins += Common.ParseReaderTypeToString(cameraScanReq.Reader);
            ins += Common.FS;
            ins += cameraScanReq.Timeout;
            ins += Common.ETX;

            return Common.AddStxAndLrc(ins);
        }
    }
}
