/*
 * Asks the terminal whether a card is inserted. It uses the same pack, send, map and unpack
 * sequence as the other device wrappers. A packer with no arguments builds the single request
 * field, and the shared Communication sends it. The internal result is converted to an admin code,
 * and the first reply field is unpacked only when that code is Ok.
 */
namespace POSLinkAdmin.Device
{
    using POSLinkCommon;
    using POSLinkCommon.Device;
    using System;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;

    [ComVisible(true)]
    [Guid("27C78B23-9909-4123-92A7-DA7866C23375")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Card
    {
        private Communication _communication = null;
        private int _protocalFlag = 0;

        internal Card(Communication communication, int protocalFlag = 0)
        {
            this._communication = communication;
            this._protocalFlag = protocalFlag;
        }

        /// <returns>ExecutionResult:Execution Result.  
        /// <see cref="ExecutionResult"/></returns>
        public ExecutionResult CardInsertDetection(out CardInsertDetectionResponse response)
        {
            // Pre-set so the out parameter holds an empty response whenever the call does not
            // succeed; there is no request to check for null here.
            response = new CardInsertDetectionResponse();

            List<byte[]> requestFields = new List<byte[]>();
            requestFields.Add(CardInsertDetectionPacker.Pack());
            List<byte[]> responseFields = new List<byte[]>();
            // The reply list is assigned by DoProcess through its out parameter, replacing the
            // empty list above.
            InternalExecutionResult internalExectionReault = this._communication.DoProcess(requestFields, out responseFields);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(internalExectionReault));
            // responseFields[0] is indexed only after the mapped code is Ok; on failure the caller
            // gets the error code and the empty response.
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            { // execution success, data unpacker
                response = CardInsertDetectionUnpacker.UnPack(responseFields[0]);
            }

            return executionResult;
        }
    }
}
