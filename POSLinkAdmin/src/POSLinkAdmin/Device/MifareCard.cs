/*
 * Runs a Mifare card operation on the terminal; the summary on Operate names read, write, add and
 * subtract. The request is packed into one field and sent through the Communication shared with
 * the other device wrappers. The internal result is then mapped to an admin ExecutionResult. The
 * first reply field is unpacked into a MifareCardResponse only when the mapped code is Ok;
 * otherwise the caller keeps an empty response.
 */
namespace POSLinkAdmin.Device
{
    using POSLinkCommon;
    using POSLinkCommon.Device;
    using System;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;

    [ComVisible(true)]
    [Guid("4E69FCBE-AC2B-410F-840F-32E04D20919F")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class MifareCard
    {
        private Communication _communication = null;
        private int _protocalFlag = 0;

        internal MifareCard(Communication communication, int protocalFlag = 0)
        {
            this._communication = communication;
            this._protocalFlag = protocalFlag;
        }

        /// <summary>
        /// Support Read/Write/Add/Subtract Transaction operation
        /// </summary>
        /// <returns>ExecutionResult:Execution Result.  
        /// <see cref="ExecutionResult"/></returns>
        public ExecutionResult Operate(MifareCardRequest request, out MifareCardResponse response)
        {
            // Assigned first so the out parameter is an empty MifareCardResponse on every path
            // that does not reach the unpacker.
            response = new MifareCardResponse();
            // Null requests are rejected with RequestDataIsNull before any packing or device
            // traffic.
            if (null == request)
            {
                ExecutionResult res = new ExecutionResult();
                res.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return res;
            }

            List<byte[]> requestFields = new List<byte[]>();
            requestFields.Add(MifareCardPacker.Pack(request));
            List<byte[]> responseFields = new List<byte[]>();
            // responseFields is replaced by the list DoProcess returns through its out parameter.
            InternalExecutionResult internalExectionReault = this._communication.DoProcess(requestFields, out responseFields);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(internalExectionReault));
            // Any code other than Ok leaves response as the empty object from the start, and the
            // reply list is not indexed.
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            { // execution success, data unpacker
                response = MifareCardUnpacker.UnPack(responseFields[0]);
            }

            return executionResult;
        }
    }
}
