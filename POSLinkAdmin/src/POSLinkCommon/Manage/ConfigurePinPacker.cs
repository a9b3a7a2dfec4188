/*
 * Serialises a ConfigurePinRequest into a frame with the fixed leading literals and one field, the
 * pin type converted by Common.ParseConfigurePinTypeToString. Common.AddStxAndLrc then produces
 * the returned bytes.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class ConfigurePinPacker
    {
        /// <summary>
        /// Pack ConfigurePinRequest
        /// </summary>
        /// <param name="request">CRITICAL!!! Data must be set to packData correctly</param>
        internal static byte[] Pack(ConfigurePinRequest request)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A98";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += Common.ParseConfigurePinTypeToString(request.ConfigurePinType);
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);
        }
    }
}
