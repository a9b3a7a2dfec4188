// Written for this tree from its callers: packs the text-box screen request in the field order of
// ShowTextBoxRequest and ShowTextBoxUnpacker.
using System;
using POSLinkAdmin.Form;
using POSLinkAdmin.Util;

namespace POSLinkCommon.Form
{
    class ShowTextBoxPacker
    {
        /// <summary>
        /// Each button is name, color and hard key joined by unit separators; the hard key list is
        /// joined by spaces.
        /// </summary>
        internal static byte[] Pack(ShowTextBoxRequest request)
        {
            String ins = "";
            ins += Common.STX;
            ins += "A56";
            ins += Common.FS;
            ins += "1.65";
            ins += Common.FS;
            ins += request.Title;
            ins += Common.FS;
            ins += request.Text;
            ins += Common.FS;
            // A null button packs as an empty field. The FS around it is always written, so later
            // fields keep their positions.
            ins += PackButton(request.Button1);
            ins += Common.FS;
            ins += PackButton(request.Button2);
            ins += Common.FS;
            ins += PackButton(request.Button3);
            ins += Common.FS;
            ins += request.Timeout;
            ins += Common.FS;
            ins += Common.ParseEnableKeyTypeToString(request.EnableKeyType);
            ins += Common.FS;
            string[] keys = Common.ParseHardKeyListToStringList(request.HardKeyList);
            // A null hard key list leaves this field empty rather than dropping it.
            ins += keys == null ? "" : string.Join(" ", keys);
            ins += Common.FS;
            ins += Common.ParseSignatureBoxTypeToString(request.SignatureBox);
            ins += Common.FS;
            ins += Common.ParseContinuousScreenToString(request.ContinuousScreen);
            ins += Common.FS;
            ins += Common.ParseBarcodeNameToString(request.BarcodeName);
            ins += Common.FS;
            ins += request.BarcodeData;
            ins += Common.FS;
            ins += request.InputTextTitle;
            ins += Common.FS;
            ins += Common.ParseInputTextTypeToString(request.InputText);
            ins += Common.FS;
            ins += Common.ParseInputTypeToString(request.InputType);
            ins += Common.FS;
            ins += request.MinLength;
            ins += Common.FS;
            ins += request.MaxLength;
            // The last field, MaxLength, is followed directly by ETX, with no FS after it.
            ins += Common.ETX;
            return Common.AddStxAndLrc(ins);
        }

        private static string PackButton(StbButton button)
        {
            if (button == null)
            {
                return "";
            }
            // All three parts are always joined, even when empty, and then passed to
            // RemoveUslessSeparator with the unit separator.
            return Common.RemoveUslessSeparator(button.Name + "\u001F" + button.Color + "\u001F" + Common.ParseHardKeyToString(button.HardKey), "\u001F");
        }
    }
}
