/*
 * Serialises a SetSafParametersRequest into FS-separated fields after the fixed leading literals.
 * They are SAF mode, three offline-information fields, max number, total ceiling amount and the
 * two per-card-type amount lists. Upload mode, upload interval, delete confirmation and upload
 * indicator follow. Common.AddStxAndLrc turns the result into bytes. The wire order differs from
 * the property order of the request, so new fields must be placed by position here.
 */
using POSLinkAdmin.Manage;
using POSLinkCommon.Util;

namespace POSLinkCommon.Manage
{
    internal class SetSafParametersPacker
    {
        /// <summary>
        /// Pack SetSafParametersRequest
        /// </summary>
        /// <param name="setSafParametersReq">Requires all fields to be set</param>
        internal static byte[] Pack(SetSafParametersRequest setSafParametersReq)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A54";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += Common.ParseSafModeToString(setSafParametersReq.SafMode);
            temp += POSLinkConst.FS;
            // With no OfflineInformation, the start, end and duration fields are each written
            // empty, which keeps the later fields at their positions.
            temp += setSafParametersReq.OfflineInformation == null ? "" : setSafParametersReq.OfflineInformation.StartOfflineDateTime;
            temp += POSLinkConst.FS;
            temp += setSafParametersReq.OfflineInformation == null ? "" : setSafParametersReq.OfflineInformation.EndOfflineDateTime;
            temp += POSLinkConst.FS;
            temp += setSafParametersReq.OfflineInformation == null ? "" : setSafParametersReq.OfflineInformation.DurationOfflineInDays;
            temp += POSLinkConst.FS;
            // Max number, ceiling amount and upload interval are strings sent as given, and the
            // documented ranges are not checked here.
            temp += setSafParametersReq.MaxNumber;
            temp += POSLinkConst.FS;
            temp += setSafParametersReq.TotalCeilingAmount;
            temp += POSLinkConst.FS;
            // Both lists go through CardAmountPacker.Pack, and their defaults are empty arrays,
            // not null.
            temp += CardAmountPacker.Pack(setSafParametersReq.CeilingAmountPerCardType);
            temp += POSLinkConst.FS;
            temp += CardAmountPacker.Pack(setSafParametersReq.HaloPerCardType);
            temp += POSLinkConst.FS;
            temp += Common.ParseSafUploadModeToString(setSafParametersReq.UploadMode);
            temp += POSLinkConst.FS;
            temp += setSafParametersReq.AutoUploadIntervalTime;
            temp += POSLinkConst.FS;
            temp += Common.ParseDeleteSafConfirmationToString(setSafParametersReq.DeleteSafConfirmation);
            temp += POSLinkConst.FS;
            temp += Common.ParseSafUploadIndicatorToString(setSafParametersReq.SafUploadIndicator);
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);

        }


    }
}
