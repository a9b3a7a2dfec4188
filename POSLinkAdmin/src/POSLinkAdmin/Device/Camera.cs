/*
 * Sends a camera scan request to the terminal and returns the decoded reply. CameraScan packs the
 * request into one field and passes it to DoProcess on the Communication object it was built with.
 * It then maps the internal result to an admin ExecutionResult code and unpacks the first reply
 * field only when that code is Ok. Apart from that Communication reference and a protocol flag,
 * the class keeps no state between calls.
 */
namespace POSLinkAdmin.Device
{
    using POSLinkCommon;
    using POSLinkCommon.Device;
    using System;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;

    [ComVisible(true)]
    [Guid("CC3B6B61-5195-4F77-B97F-4B8C6AF9645D")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Camera
    {
        private Communication _communication = null;
        private int _protocalFlag = 0;

        /// <summary>
        /// Stores the Communication it is given; the object that creates this wrapper decides which
        /// connection it uses.
        /// </summary>
        internal Camera(Communication communication, int protocalFlag = 0)
        {
            this._communication = communication;
            this._protocalFlag = protocalFlag;
        }

        /// <returns>ExecutionResult:Execution Result.  
        /// <see cref="ExecutionResult"/></returns>
        public ExecutionResult CameraScan(CameraScanRequest request, out CameraScanResponse response)
        {
            // Set before any check so that every early return still hands the caller an empty
            // response object instead of an unassigned out value.
            response = new CameraScanResponse();
            // A null request returns RequestDataIsNull at once, so nothing is packed and the
            // device is not contacted.
            if (null == request)
            {
                ExecutionResult res = new ExecutionResult();
                res.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return res;
            }

            List<byte[]> requestFields = new List<byte[]>();
            requestFields.Add(CameraScanPacker.Pack(request));
            List<byte[]> responseFields = new List<byte[]>();
            // DoProcess must assign its out argument, so the list created on the previous line is
            // replaced by whatever the call returns.
            InternalExecutionResult internalExectionReault = this._communication.DoProcess(requestFields, out responseFields);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(internalExectionReault));
            // Only an Ok code leads to responseFields[0] being read; on any other code the empty
            // response from the start is returned with the error.
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            { // execution success, data unpacker
                response = CameraScanUnpacker.UnPack(responseFields[0]);
            }

            return executionResult;
        }
    }
}
