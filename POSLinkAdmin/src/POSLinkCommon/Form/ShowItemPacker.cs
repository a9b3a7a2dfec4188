/*
 * Builds the item-display request string and returns the bytes from Common.AddStxAndLrc. The
 * fields are "A62", "1.65", title, text-pushed mode, tax and total lines, item details from
 * ItemDetailPacker.MakeItemDetailsInfo, line-item action and one index field. They are separated
 * by Common.FS and ended with Common.ETX.
 */
using System;
using POSLinkAdmin.Form;
using POSLinkCommon.Util;

namespace POSLinkCommon.Form
{
    class ShowItemPacker
    {
        /// <summary>
        /// Pack function to pack ShowItemRequest into byte[] with STX and LRC
        /// </summary>
        /// <param name="request">ShowItemRequest needs to be sent.</param>
        /// <returns>protocol string which contain request data.</returns>
        internal static byte[] Pack(ShowItemRequest request)
        {
            String ins = "";
            ins += Common.STX;
            ins += "A62";
            ins += Common.FS;
            ins += "1.65";
            ins += Common.FS;
            ins += request.Title;
            ins += Common.FS;
            ins += Common.ParseTextPushedModeToString(
                    request.TextPushedMode);
            ins += Common.FS;
            ins += request.TaxLine;
            ins += Common.FS;
            ins += request.TotalLine;
            ins += Common.FS;

            ins += ItemDetailPacker.MakeItemDetailsInfo(request.ItemDetails);
            ins += Common.FS;

            ins += Common.ParseLineItemActionToString(request.LineItemAction);
            ins += Common.FS;

            // The last field holds either the ItemIndices joined by "|" or, when that join is
            // empty, the single ItemIndex. For example, {"1","3"} gives "1|3" and ItemIndex is not
            // written.
            if (!string.IsNullOrEmpty(ParseItemIndices(request.ItemIndices)))
            {
                ins += ParseItemIndices(request.ItemIndices);
            }
            else
            {
                ins += request.ItemIndex;
            }
            ins += Common.ETX;

            return Common.AddStxAndLrc(ins);
        }

        /// <summary>
        /// Returns "" for null or zero-length input, which Pack treats as no list and falls back to
        /// ItemIndex.
        /// </summary>
        internal static string ParseItemIndices(string[] itemIndices)
        {
            if (itemIndices == null || itemIndices.Length == 0)
            {
                return "";
            }

            return string.Join("|", itemIndices);
        }
    }
}
