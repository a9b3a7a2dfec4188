/*
 * Parses the PED information reply into slot counts and per-kind key lists. After the same
 * ISO-8859-1 decode and frame trim as the other replies, FS field 4 holds four comma-separated
 * available-slot counts and field 5 holds the master key list. Field 6 holds three GS-separated
 * groups for TPK, TAK and TDK, and fields 7 and 8 hold the DUKPT and AES DUKPT lists. Each list
 * separates its entries with US and hands each one to MasterSessionKeyInfoUnpacker or
 * DukptKeyInfoUnpacker.
 */
using POSLinkAdmin.Ped;
using System.Text;

namespace POSLinkCommon.Ped
{
    internal class GetPedInfoUnpacker
    {
        internal static GetPedInformationResponse UnPack(byte[] buffer)
        {
            var response = new GetPedInformationResponse();

            string message = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (message.Length < 5)
            {
                return null;
            }
            message = message.Substring(3, message.Length - 5); /// Remove STX CMD RelVer FS ... ETX xx
            string[] parts = message.Split('\u001C');
            // Nine entries are requested because indexes 2 through 8 are read below.
            parts = Common.FillStringArray(parts, 9);
            response.ResponseCode = parts[2];
            response.ResponseMessage = parts[3];

            // The counts stay strings, in the order master, session, DUKPT, AES DUKPT. For "5,3"
            // the first two are set from the reply and the last two come from
            // Common.FillStringArray.
            var slotCountParts = Common.FillStringArray(parts[4].Split(','), 4);
            response.MasterAvailableKeySlotCount = slotCountParts[0];
            response.SessionAvailableKeySlotCount = slotCountParts[1];
            response.DukptAvailableKeySlotCount = slotCountParts[2];
            response.AesDukptAvailableKeySlotCount = slotCountParts[3];

            // An empty field leaves Tmk unassigned, while a non-empty one gives at least one
            // entry. For example, "1,K1" and "2,K2" with a US between them yield two entries with
            // KeySlot 1 and 2.
            if (!string.IsNullOrEmpty(parts[5]))
            {
                var tmkInfos = parts[5].Split('\u001F');
                response.Tmk = new MasterSessionKeyInformation[tmkInfos.Length];
                for (int i = 0; i < response.Tmk.Length; i++)
                {
                    response.Tmk[i] = MasterSessionKeyInfoUnpacker.Unpack(tmkInfos[i]);
                }
            }

            if (!string.IsNullOrEmpty(parts[6]))
            {
                // The three groups are positional, so an empty first group followed by a GS still
                // leaves TAK as the second group.
                var tkMkInfos = parts[6].Split('\u001D');

                tkMkInfos = Common.FillStringArray(tkMkInfos, 3);

                if (!string.IsNullOrEmpty(tkMkInfos[0]))
                {
                    var tpkInfos = tkMkInfos[0].Split('\u001F');
                    response.Tpk = new MasterSessionKeyInformation[tpkInfos.Length];
                    for (int i = 0; i < response.Tpk.Length; i++)
                    {
                        response.Tpk[i] = MasterSessionKeyInfoUnpacker.Unpack(tpkInfos[i]);
                    }
                }

                if (!string.IsNullOrEmpty(tkMkInfos[1]))
                {
                    var takInfos = tkMkInfos[1].Split('\u001F');
                    response.Tak = new MasterSessionKeyInformation[takInfos.Length];
                    for (int i = 0; i < response.Tak.Length; i++)
                    {
                        response.Tak[i] = MasterSessionKeyInfoUnpacker.Unpack(takInfos[i]);
                    }
                }

                if (!string.IsNullOrEmpty(tkMkInfos[2]))
                {
                    var tdkInfos = tkMkInfos[2].Split('\u001F');
                    response.Tdk = new MasterSessionKeyInformation[tdkInfos.Length];
                    for (int i = 0; i < response.Tdk.Length; i++)
                    {
                        response.Tdk[i] = MasterSessionKeyInfoUnpacker.Unpack(tdkInfos[i]);
                    }
                }
            }

            // DUKPT entries carry three comma fields (slot, KSN and KCV) rather than the two used
            // by master and session keys.
            if (!string.IsNullOrEmpty(parts[7]))
            {
                var DukptInfos = parts[7].Split('\u001F');
                response.DukptKey = new DukptKeyInformation[DukptInfos.Length];
                for (int i = 0; i < response.DukptKey.Length; i++)
                {
                    response.DukptKey[i] = DukptKeyInfoUnpacker.Unpack(DukptInfos[i]);
                }
            }

            if (!string.IsNullOrEmpty(parts[8]))
            {
                var AesDukptInfos = parts[8].Split('\u001F');
                response.AesDukptKey = new DukptKeyInformation[AesDukptInfos.Length];
                for (int i = 0; i < response.AesDukptKey.Length; i++)
                {
                    response.AesDukptKey[i] = DukptKeyInfoUnpacker.Unpack(AesDukptInfos[i]);
                }
            }

            return response;

        }
    }
}
