/*
 * Reads US-separated VAS info into code, data and NDEF data. The code goes through
 * Common.ParseStringToVasResponseCode, and the data is split further on RS into an array.
 */
using System;

namespace POSLinkCommon.Util
{
    internal class VasUnpacker
    {
        internal static POSLinkAdmin.Util.VasResponse Unpack(string strVasInfo)
        {
            POSLinkAdmin.Util.VasResponse vasInfo = new POSLinkAdmin.Util.VasResponse();
            string[] s = Common.FillStringArray(strVasInfo.Split('\u001F'), 3);

            vasInfo.VasCode = Common.ParseStringToVasResponseCode(s[0]);
            vasInfo.VasData = s[1].Split('\u001E');
            vasInfo.NdefData = s[2];

            return vasInfo;
        }
    }
}
