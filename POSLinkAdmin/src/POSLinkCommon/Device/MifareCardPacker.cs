using POSLinkAdmin.Device;
using System;

namespace POSLinkCommon.Device
{
    /// <summary>
    /// Pack function to pack MifareCardRequest into byte[] with STX and LRC
    /// </summary>
    /// <param name="mifareCardReq">MifareCardRequest needs to be sent.</param>
    /// <returns>protocol string which contain request data.</returns>
    class MifareCardPacker
    {
        internal static byte[] Pack(MifareCardRequest mifareCardReq)
        {
            // Seven fields follow "1.65" in fixed order; each one writes its FS even when empty so
            // later fields stay aligned.
            String ins = "";
            ins += Common.STX;
            ins += "A76";
            ins += Common.FS;
            ins += "1.65";
            ins += Common.FS;
            ins += Common.ParseM1CommandTypeToString(mifareCardReq.M1Command);
            ins += Common.FS;
            ins += mifareCardReq.BlockNumber;
            ins += Common.FS;
            ins += mifareCardReq.Password;
            ins += Common.FS;
            ins += Common.ParsePasswordTypeToString(mifareCardReq.PasswordType);
            ins += Common.FS;
            ins += mifareCardReq.BlockValue;
            ins += Common.FS;
            ins += mifareCardReq.UpdateBlockNumber;
            ins += Common.FS;
            // Timeout is last, so ETX follows with no FS.
            ins += mifareCardReq.Timeout;
            ins += Common.ETX;

            return Common.AddStxAndLrc(ins);
        }
    }
}
