/*
 * Turns item details into text: each item becomes nine comma-joined fields, and a list of items is
 * joined with '|'.
 */
using POSLinkAdmin;
using POSLinkAdmin.Util;
using System;

namespace POSLinkCommon.Util
{
    internal class ItemDetailPacker
    {
        /// <summary>
        /// Pack ItemDetail Object to string
        /// </summary>
        internal static string Pack(ItemDetail itemDetail)
        {
            if (itemDetail == null)
                return "";
            // The order is name, PLU code, price, unit via Common.ParseItemDetailUnitToString,
            // unit price, tax, quantity, image name, then image description.
            return itemDetail.ProductName + ","
                        + itemDetail.PluCode + ","
                        + itemDetail.Price + ","
                        + Common.ParseItemDetailUnitToString(itemDetail.Unit) + ","
                        + itemDetail.UnitPrice + ","
                        + itemDetail.Tax + ","
                        + itemDetail.Quantity + ","
                        + itemDetail.ProductImageName + ","
                        + itemDetail.ProductImageDescription;
        }

        /// <summary>
        /// Null or empty input gives "". Null entries are skipped without a separator, so two
        /// packed items A and B give "A|B|" before Common.RemoveUslessSeparator is applied.
        /// </summary>
        internal static string MakeItemDetailsInfo(ItemDetail[] itemDetails)
        {
            string str = "";
            if (itemDetails == null || itemDetails.Length == 0)
                return str;

            for (int i = 0; i < itemDetails.Length; i++)
            {
                if (itemDetails[i] != null)
                {
                    str += ItemDetailPacker.Pack(itemDetails[i]);
                    str += "|";
                }
            }
            str = Common.RemoveUslessSeparator(str, "|");
            return str;
        }
    }
}
