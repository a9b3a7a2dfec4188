// Stand-in wire layout of the semi-integration commands, shared by the Transaction and Report
// groups. Frames are 008's (STX, FS-separated fields, ETX, LRC, built by POSLinkCommon.Common);
// inside a field, parts are joined by US (0x1F), list items by '|' and item parts by ','.
using System;
using System.Linq;
using System.Text;
using POSLinkCommon;
using POSLinkSemiIntegration.Const;
using POSLinkSemiIntegration.Util;

namespace POSLinkSemiIntegration
{
    internal static class Wire
    {
        internal const string Version = "1.65";
        internal const string US = "\u001F";

        internal static string Join(params string[] parts)
        {
            return Common.RemoveUslessSeparator(string.Join(US, parts.Select(p => p ?? "")), US);
        }

        internal static string[] Split(string field, int count)
        {
            return Common.FillStringArray((field ?? "").Split(US[0]), count);
        }

        /// <summary>
        /// STX command FS version FS fields... ETX, then the LRC.
        /// </summary>
        internal static byte[] Frame(string command, params string[] fields)
        {
            StringBuilder frame = new StringBuilder();
            frame.Append(Common.STX).Append(command).Append(Common.FS).Append(Version);
            foreach (string field in fields)
            {
                frame.Append(Common.FS).Append(field);
            }
            frame.Append(Common.ETX);
            return Common.AddStxAndLrc(frame.ToString());
        }

        /// <summary>
        /// The fields of a reply after its 3-character head (STX, status, FS) and before ETX and
        /// LRC: command, version, response code, response message, then the command's own fields.
        /// Null when the reply is too short to hold them.
        /// </summary>
        internal static string[] Fields(byte[] reply, int count)
        {
            if (reply == null)
            {
                return null;
            }
            string text = Encoding.GetEncoding("iso-8859-1").GetString(reply);
            if (text.Length < 5)
            {
                return null;
            }
            return Common.FillStringArray(text.Substring(3, text.Length - 5).Split(Common.FS[0]), count);
        }

        internal static string Trace(TraceRequest trace)
        {
            return trace == null ? "" : Join(trace.EcrReferenceNumber, trace.InvoiceNumber, trace.OriginalReferenceNumber, trace.OriginalEcrReferenceNumber);
        }

        internal static string Behavior(TransactionBehaviorRequest behavior)
        {
            return behavior == null ? "" : Join(Common.ToCode(behavior.StatusReportFlag), Common.ToCode(behavior.TipRequestFlag), Common.ToCode(behavior.UserLanguage));
        }

        internal static string Ewic(EwicInformationRequest ewic)
        {
            if (ewic == null)
            {
                return "";
            }
            string items = string.Join("|", (ewic.EwicData ?? new EwicData[0]).Select(x => x.UpcPluInd + "," + x.UpcPluData + "," + x.UpcPrice + "," + x.UpcQty));
            return Join(ewic.EwicDiscountAmount, items);
        }

        internal static HostInformationResponse Host(string field)
        {
            string[] p = Split(field, 4);
            return new HostInformationResponse { HostResponseCode = p[0], HostResponseMessage = p[1], AuthorizationCode = p[2], BatchNumber = p[3] };
        }

        internal static AmountResponse Amount(string field)
        {
            string[] p = Split(field, 8);
            return new AmountResponse
            {
                ApprovedAmount = p[0], TipAmount = p[1], CashBackAmount = p[2], ApprovedTipAmount = p[3],
                ApprovedCashBackAmount = p[4], Balance1 = p[5], Balance2 = p[6], Balance3 = p[7]
            };
        }

        internal static AccountResponse Account(string field)
        {
            string[] p = Split(field, 5);
            return new AccountResponse
            {
                Account = p[0], CardBin = p[1], CardType = Common.FromCode<CardType>(p[2]),
                EntryMode = Common.ParseStringToEntryMode(p[3]), EbtType = Common.FromCode<EbtCountType>(p[4])
            };
        }

        internal static TraceResponse TraceReply(string field)
        {
            string[] p = Split(field, 4);
            return new TraceResponse { ReferenceNumber = p[0], EcrReferenceNumber = p[1], TimeStamp = p[2], Sn = p[3] };
        }

        internal static EwicInformationResponse EwicReply(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return null;
            }
            string[] p = Split(field, 3);
            return new EwicInformationResponse
            {
                EarliestBenefitExpiryDate = p[0],
                EwicBalance = Items(p[1], 3).Select(x => new EwicBalance { ProductCode = x[0], SubCode = x[1], Balance = x[2] }).ToArray(),
                EwicDetail = Items(p[2], 7).Select(x => new EwicDetail
                {
                    UpcPluInd = Common.FromCode<EwicGroupType>(x[0]), UpcPluData = x[1], OriginalPrice = x[2], OriginalQty = x[3],
                    UpcPrice = x[4], UpcQty = x[5], ActionCode = x[6]
                }).ToArray()
            };
        }

        private static string[][] Items(string list, int count)
        {
            return string.IsNullOrEmpty(list)
                ? new string[0][]
                : list.Split('|').Select(item => Common.FillStringArray(item.Split(','), count)).ToArray();
        }
    }
}
