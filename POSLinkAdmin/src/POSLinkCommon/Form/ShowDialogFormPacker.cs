// Written for this tree from its callers: packs the dialog-form request in the field order of
// ShowDialogFormRequest; ShowDialogFormUnpacker reads the reply.
using System;
using POSLinkAdmin.Form;

namespace POSLinkCommon.Form
{
    class ShowDialogFormPacker
    {
        /// <summary>
        /// Each label is its text and property joined by a unit separator.
        /// </summary>
        internal static byte[] Pack(ShowDialogFormRequest request)
        {
            String ins = "";
            ins += Common.STX;
            ins += "A68";
            ins += Common.FS;
            ins += "1.65";
            ins += Common.FS;
            ins += request.Title;
            ins += Common.FS;
            ins += Common.RemoveUslessSeparator(request.Label1 + "\u001F" + Common.ParseLabelPropertyToString(request.Label1Property), "\u001F");
            ins += Common.FS;
            ins += Common.RemoveUslessSeparator(request.Label2 + "\u001F" + Common.ParseLabelPropertyToString(request.Label2Property), "\u001F");
            ins += Common.FS;
            ins += Common.RemoveUslessSeparator(request.Label3 + "\u001F" + Common.ParseLabelPropertyToString(request.Label3Property), "\u001F");
            ins += Common.FS;
            ins += Common.RemoveUslessSeparator(request.Label4 + "\u001F" + Common.ParseLabelPropertyToString(request.Label4Property), "\u001F");
            ins += Common.FS;
            ins += Common.ParseButtonTypeToString(request.ButtonType);
            ins += Common.FS;
            ins += request.Timeout;
            ins += Common.FS;
            ins += Common.ParseContinuousScreenToString(request.ContinuousScreen);
            ins += Common.FS;
            ins += Common.ParsePinpadTypeToString(request.PinpadType);
            ins += Common.ETX;
            return Common.AddStxAndLrc(ins);
        }
    }
}
