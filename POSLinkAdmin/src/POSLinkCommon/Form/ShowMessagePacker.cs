/*
 * Builds the message-display request string and returns the bytes from Common.AddStxAndLrc. The
 * fields are "A10", "1.65", two display messages around the title, text-pushed mode, tax and total
 * lines, image name and description, line-item action and one index field. They are separated by
 * Common.FS and ended by Common.ETX.
 */
using POSLinkAdmin.Form;
using System;

namespace POSLinkCommon.Form
{
    /// <summary>
    /// Pack function to pack ShowMessageRequest into byte[] with STX and LRC
    /// </summary>
    /// <param name="request">ShowMessageRequest needs to be sent.</param>
    /// <returns>protocol string which contain request data.</returns>
    class ShowMessagePacker
    {
        internal static byte[] Pack(ShowMessageRequest request)
        {
            String ins = "";
            ins += Common.STX;
            ins += "A10";
            ins += Common.FS;
            ins += "1.65";
            ins += Common.FS;
            // The order here is DisplayMessage1, Title, DisplayMessage2, while ShowItemPacker
            // writes Title first, so fields cannot be copied between the two packers by position.
            ins += request.DisplayMessage1;
            ins += Common.FS;
            ins += request.Title;
            ins += Common.FS;
            ins += request.DisplayMessage2;
            ins += Common.FS;
            ins += Common.ParseTextPushedModeToString(
                    request.TextPushedMode);
            ins += Common.FS;
            ins += request.TaxLine;
            ins += Common.FS;
            ins += request.TotalLine;
            ins += Common.FS;
            ins += request.ImageName;
            ins += Common.FS;
            ins += request.ImageDescription;
            ins += Common.FS;
            ins += Common.ParseLineItemActionToString(request.LineItemAction);
            ins += Common.FS;

            // A non-empty joined ItemIndices list, such as {"2","5"} giving "2|5", replaces
            // ItemIndex. ParseItemIndices is called twice with the same input.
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
        /// Null or zero-length arrays give "", so Pack writes ItemIndex instead.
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
