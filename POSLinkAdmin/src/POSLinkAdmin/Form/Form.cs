/*
 * Runs terminal form transactions through one shared Communication channel. Each method follows
 * the same path: it packs the request into one byte frame with the matching POSLinkCommon.Form
 * packer and sends it with DoProcess. It then turns the internal result into a public
 * ExecutionResult code and, only when that code is Ok, unpacks the first returned buffer into the
 * typed response. Each method fills its out parameter with an empty response before doing anything
 * else. Every method except ClearMessage refuses a null request with RequestDataIsNull and sends
 * nothing.
 */
using System;
using System.Collections.Generic;
using POSLinkAdmin.Util;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using POSLinkCommon;

namespace POSLinkAdmin.Form
{
    /// <summary>
    /// The fixed Guid keeps the COM identity stable. AutoDual builds the class interface from the
    /// public members in order, so adding, removing or reordering public methods changes the
    /// interface layout that early-bound COM clients were built against.
    /// </summary>
    [Guid("EEF0E775-8971-4FC6-8102-49DC936DCCE9")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Form
    {
        /// <summary>
        /// Set once in the constructor and used by every transaction method, so calls on one Form
        /// instance all go through the same channel.
        /// </summary>
        private POSLinkCommon.Communication _communication;
        /// <summary>
        /// Holds the protocol flag passed to the constructor, which is 0 when the caller leaves it
        /// out.
        /// </summary>
        private int _protocalFlag;

        /// <summary>
        /// Because the constructor is internal, COM clients and other assemblies cannot create a
        /// Form themselves. They receive one from code in this assembly that already holds a
        /// Communication.
        /// </summary>
        internal Form(POSLinkCommon.Communication communication, int protocalFlag = 0)
        {
            _communication = communication;
            _protocalFlag = protocalFlag;
        }

        // Transaction ClearMessage
        public ExecutionResult ClearMessage(out ClearMessageResponse response)
        {
            // Assigned first so the caller never gets a null response, even when the exchange
            // fails. On failure it keeps its default, empty state.
            response = new ClearMessageResponse();
            // pack
            List<byte[]> bufferReq = new List<byte[]>();
            // ClearMessage carries no request data, so its packer takes no arguments. The list
            // holds exactly one frame, as in every other method here.
            bufferReq.Add(POSLinkCommon.Form.ClearMessagePacker.Pack());
            // do process
            List<byte[]> bufferResp = new List<byte[]>();
            // DoProcess takes the list of request frames and hands back the reply frames through
            // bufferResp. The returned InternalExecutionResult carries the outcome code that the
            // next steps translate.
            InternalExecutionResult result = _communication.DoProcess(bufferReq, out bufferResp);
            // fill response
            ExecutionResult exeResult = new ExecutionResult();
            // Callers only ever see the admin code. The internal result is mapped through
            // ExecutionResultTools and is not exposed directly.
            exeResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(result));
            if (exeResult.GetErrorCode() == ExecutionResult.Code.Ok){
                // bufferResp is only indexed after an Ok code, so a failed exchange never reads a
                // reply that may not be there. Only the first reply frame is unpacked.
                response = POSLinkCommon.Form.ClearMessageUnpacker.UnPack(bufferResp[0]);
            }
            return exeResult;
        }

        // Transaction InputText
        public ExecutionResult InputText(InputTextRequest request, out InputTextResponse response)
        {
            response = new InputTextResponse();
            // Checked before packing, so the packer never receives null and no traffic is sent for
            // a missing request.
            if (request == null)
            {
                ExecutionResult errorResult = new ExecutionResult();
                errorResult.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return errorResult;
            }
            // pack
            List<byte[]> bufferReq = new List<byte[]>();
            // The packer must match the transaction. Each method pairs an XPacker with the
            // XUnpacker used on the reply, and mixing them would send one command and parse its
            // reply as another.
            bufferReq.Add(POSLinkCommon.Form.InputTextPacker.Pack(request));
            // do process
            List<byte[]> bufferResp = new List<byte[]>();
            InternalExecutionResult result = _communication.DoProcess(bufferReq, out bufferResp);
            // fill response
            ExecutionResult exeResult = new ExecutionResult();
            exeResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(result));
            if (exeResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // On success the freshly assigned empty response is replaced by the unpacked one.
                // The object the caller sees is therefore a different instance from the one
                // created at the top.
                response = POSLinkCommon.Form.InputTextUnpacker.UnPack(bufferResp[0]);
            }
            return exeResult;
        }

        // Transaction RemoveCard
        public ExecutionResult RemoveCard(RemoveCardRequest request, out RemoveCardResponse response)
        {
            response = new RemoveCardResponse();
            // The null check, pack, DoProcess, map and conditional unpack steps below follow the
            // same order as InputText. A change to that order should be made in every method
            // alike.
            if (request == null)
            {
                ExecutionResult errorResult = new ExecutionResult();
                errorResult.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return errorResult;
            }
            // pack
            List<byte[]> bufferReq = new List<byte[]>();
            bufferReq.Add(POSLinkCommon.Form.RemoveCardPacker.Pack(request));
            // do process
            List<byte[]> bufferResp = new List<byte[]>();
            InternalExecutionResult result = _communication.DoProcess(bufferReq, out bufferResp);
            // fill response
            ExecutionResult exeResult = new ExecutionResult();
            exeResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(result));
            if (exeResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // The reply to RemoveCard is parsed only from bufferResp[0]. Any further frames in
                // the list are ignored.
                response = POSLinkCommon.Form.RemoveCardUnpacker.UnPack(bufferResp[0]);
            }
            return exeResult;
        }

        // Transaction ShowDialogFormRsp
        public ExecutionResult ShowDialogForm(ShowDialogFormRequest request, out ShowDialogFormResponse response)
        {
            response = new ShowDialogFormResponse();
            // If the request is null, the method returns RequestDataIsNull and the out response
            // stays the empty ShowDialogFormResponse set above.
            if (request == null)
            {
                ExecutionResult errorResult = new ExecutionResult();
                errorResult.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return errorResult;
            }
            // pack
            List<byte[]> bufferReq = new List<byte[]>();
            bufferReq.Add(POSLinkCommon.Form.ShowDialogFormPacker.Pack(request));
            // do process
            List<byte[]> bufferResp = new List<byte[]>();
            InternalExecutionResult result = _communication.DoProcess(bufferReq, out bufferResp);
            // fill response
            ExecutionResult exeResult = new ExecutionResult();
            exeResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(result));
            if (exeResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // ShowDialogForm shares the ShowDialog name prefix but uses its own
                // ShowDialogFormUnpacker. It must not be swapped with the ShowDialog pair below.
                response = POSLinkCommon.Form.ShowDialogFormUnpacker.UnPack(bufferResp[0]);
            }
            return exeResult;
        }

        // Transaction ShowDialogRsp
        public ExecutionResult ShowDialog(ShowDialogRequest request, out ShowDialogResponse response)
        {
            response = new ShowDialogResponse();
            if (request == null)
            {
                ExecutionResult errorResult = new ExecutionResult();
                errorResult.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return errorResult;
            }
            // pack
            List<byte[]> bufferReq = new List<byte[]>();
            bufferReq.Add(POSLinkCommon.Form.ShowDialogPacker.Pack(request));
            // do process
            List<byte[]> bufferResp = new List<byte[]>();
            InternalExecutionResult result = _communication.DoProcess(bufferReq, out bufferResp);
            // fill response
            ExecutionResult exeResult = new ExecutionResult();
            exeResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(result));
            // A non-Ok code leaves response as the empty ShowDialogResponse, so callers must check
            // the returned code before reading response fields.
            if (exeResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                response = POSLinkCommon.Form.ShowDialogUnpacker.UnPack(bufferResp[0]);
            }
            return exeResult;
        }

        // Transaction ShowItemRsp
        public ExecutionResult ShowItem(ShowItemRequest request, out ShowItemResponse response)
        {
            response = new ShowItemResponse();
            if (request == null)
            {
                ExecutionResult errorResult = new ExecutionResult();
                errorResult.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return errorResult;
            }
            // pack
            List<byte[]> bufferReq = new List<byte[]>();
            bufferReq.Add(POSLinkCommon.Form.ShowItemPacker.Pack(request));
            // do process
            List<byte[]> bufferResp = new List<byte[]>();
            InternalExecutionResult result = _communication.DoProcess(bufferReq, out bufferResp);
            // fill response
            ExecutionResult exeResult = new ExecutionResult();
            exeResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(result));
            // The unpacked ShowItemResponse replaces the placeholder only on Ok. Any other mapped
            // code returns the placeholder unchanged.
            if (exeResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                response = POSLinkCommon.Form.ShowItemUnpacker.UnPack(bufferResp[0]);
            }
            return exeResult;
        }

        // Transaction ShowMessageRsp
        public ExecutionResult ShowMessage(ShowMessageRequest request, out ShowMessageResponse response)
        {
            response = new ShowMessageResponse();
            if (request == null)
            {
                ExecutionResult errorResult = new ExecutionResult();
                errorResult.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return errorResult;
            }
            // pack
            List<byte[]> bufferReq = new List<byte[]>();
            bufferReq.Add(POSLinkCommon.Form.ShowMessagePacker.Pack(request));
            // do process
            List<byte[]> bufferResp = new List<byte[]>();
            InternalExecutionResult result = _communication.DoProcess(bufferReq, out bufferResp);
            // fill response
            ExecutionResult exeResult = new ExecutionResult();
            exeResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(result));
            if (exeResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Only the first reply buffer feeds ShowMessageUnpacker, as in every transaction
                // here.
                response = POSLinkCommon.Form.ShowMessageUnpacker.UnPack(bufferResp[0]);
            }
            return exeResult;
        }

        // Transaction ShowTextBoxRsp
        public ExecutionResult ShowTextBox(ShowTextBoxRequest request, out ShowTextBoxResponse response)
        {
            response = new ShowTextBoxResponse();
            if (request == null)
            {
                ExecutionResult errorResult = new ExecutionResult();
                errorResult.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return errorResult;
            }
            // pack
            List<byte[]> bufferReq = new List<byte[]>();
            bufferReq.Add(POSLinkCommon.Form.ShowTextBoxPacker.Pack(request));
            // do process
            List<byte[]> bufferResp = new List<byte[]>();
            InternalExecutionResult result = _communication.DoProcess(bufferReq, out bufferResp);
            // fill response
            ExecutionResult exeResult = new ExecutionResult();
            exeResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(result));
            if (exeResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // ShowTextBox follows the same conditional unpack, so a failed call returns the
                // empty ShowTextBoxResponse assigned at the start.
                response = POSLinkCommon.Form.ShowTextBoxUnpacker.UnPack(bufferResp[0]);
            }
            return exeResult;
        }

        // Transaction ShowMessageCenterRsp
        public ExecutionResult ShowMessageCenter(ShowMessageCenterRequest request, out ShowMessageCenterResponse response)
        {
            response = new ShowMessageCenterResponse();
            if (request == null)
            {
                ExecutionResult errorResult = new ExecutionResult();
                errorResult.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return errorResult;
            }
            // pack
            List<byte[]> bufferReq = new List<byte[]>();
            bufferReq.Add(POSLinkCommon.Form.ShowMessageCenterPacker.Pack(request));
            // do process
            List<byte[]> bufferResp = new List<byte[]>();
            InternalExecutionResult result = _communication.DoProcess(bufferReq, out bufferResp);
            // fill response
            ExecutionResult exeResult = new ExecutionResult();
            exeResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(result));
            if (exeResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // ShowMessageCenter has its own packer and unpacker pair, separate from
                // ShowMessage. The reply is read only after an Ok code.
                response = POSLinkCommon.Form.ShowMessageCenterUnpacker.UnPack(bufferResp[0]);
            }
            return exeResult;
        }
    }
}
