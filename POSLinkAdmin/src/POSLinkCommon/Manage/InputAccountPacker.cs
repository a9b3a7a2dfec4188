/*
 * Serialises an InputAccountRequest into a frame of FS-separated fields after the fixed leading
 * literals. The fields hold the swipe, manual, contactless and scanner pinpad flags, then expiry
 * prompt, timeout, encryption flag and key slot. Minimum and maximum account length, EDC type,
 * transaction type, an empty field and continuous screen follow. Common.AddStxAndLrc produces the
 * bytes.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class InputAccountPacker
    {
        /// <summary>
        /// Pack InputAccountRequest
        /// </summary>
        /// <param name="inputAccountReq">Requires all fields to be set</param>
        internal static byte[] Pack(InputAccountRequest inputAccountReq)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A30";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += Common.ParsePinpadEnableFlagToString(inputAccountReq.MagneticSwipePinpadEnableFlag);
            temp += POSLinkConst.FS;
            // Manual entry is one field built from two properties, since ManualPinpadEnableFlag
            // and ManualPinpadTypeFlag go together into Common.ParseEntryFlagToString.
            temp += Common.ParseEntryFlagToString(inputAccountReq.ManualPinpadEnableFlag, inputAccountReq.ManualPinpadTypeFlag);
            temp += POSLinkConst.FS;
            temp += Common.ParsePinpadEnableFlagToString(inputAccountReq.ContactlessPinpadEnableFlag);
            temp += POSLinkConst.FS;
            temp += Common.ParsePinpadEnableFlagToString(inputAccountReq.ScannerPinpadEnableFlag);
            temp += POSLinkConst.FS;
            temp += Common.ParseExpiryDatePromptToString(inputAccountReq.ExpiryDatePrompt);
            temp += POSLinkConst.FS;
            // Timeout, KeySlot and both length limits are strings copied as given. The documented
            // ranges are not checked here, and a null gives an empty field.
            temp += inputAccountReq.Timeout;
            temp += POSLinkConst.FS;
            temp += Common.ParseEncryptionFlagToString(inputAccountReq.EncryptionFlag);
            temp += POSLinkConst.FS;
            temp += inputAccountReq.KeySlot;
            temp += POSLinkConst.FS;
            temp += inputAccountReq.MinAccountLength;
            temp += POSLinkConst.FS;
            temp += inputAccountReq.MaxAccountLength;
            temp += POSLinkConst.FS;
            temp += Common.ParseEdcTypeToString(inputAccountReq.EdcType);
            temp += POSLinkConst.FS;
            temp += Common.ParseTransactionTypeToString(inputAccountReq.TransactionType);
            // Two separators in a row leave this position empty, which keeps continuous screen in
            // its place.
            temp += POSLinkConst.FS;
            temp += POSLinkConst.FS;
            temp += Common.ParseContinuousScreenToString(inputAccountReq.ContinuousScreen);
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);

        }


    }
}
