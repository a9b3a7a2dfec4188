/*
 * Serialises a DeleteImageRequest into a frame with the fixed leading literals and ImageName
 * copied verbatim. ImageName defaults to "", and a null sends an empty field too, because string
 * concatenation treats null as empty.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class DeleteImagePacker
    {
        /// <summary>
        /// Pack DeleteImageRequest
        /// </summary>
        /// <param name="deleteImageReq">Requires all fields to be set</param>
        internal static byte[] Pack(DeleteImageRequest deleteImageReq)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A22";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += deleteImageReq.ImageName;
            temp += POSLinkConst.ETX_STRING;
            return Common.AddStxAndLrc(temp);

        }


    }
}
