using POSLinkCommon;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace POSLinkAdmin.Ped
{
    /// <summary>
    /// Initialize a Ped object via Poslink object. Brief introduction are as below:
    /// SessionKeyInjection - Inject a Key 
    /// MacCalculation - Mac calculate
    /// GetPedInformation - Get Key infomation
    /// IncreaseKsn - Keep DUKPT key KSN count increasement 
    /// CustomDataEncryption - Encrypt any data by select  Key
    /// </summary>
    [ComVisible(true)]
    [Guid("8F490D76-6974-4518-A531-4D901D618922")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Ped
    {
        #region Initialization members

        /// <summary>
        /// Shared transport from the owning object; every service call goes through its DoProcess.
        /// </summary>
        private Communication _communication;

        /// <summary>
        /// Stored at construction but never read by the methods in this class.
        /// </summary>
        private int _protocalFlag;

        /// <summary>
        /// (Unrecommended) Construct Pad object from Communication of Poslink.
        /// Please use creating from Poslink object.
        /// </summary>
        internal Ped(POSLinkCommon.Communication communication, int protocalFlag = 0)
        {
            _communication = communication;
            _protocalFlag = protocalFlag;
        }

        #endregion

        /// <summary>
        /// SessionKeyInjection
        /// </summary>
        /// <param name="request">Request object of the service. The definition of request refer to the definition of corresponding service.</param>
        /// <param name="response">Response object of the service. The definition of response refer to the definition of corresponding service.</param>
        public ExecutionResult SessionKeyInjection(SessionKeyInjectionRequest request, out SessionKeyInjectionResponse response)
        {
            // The out parameter is set first so the caller always gets a non-null response, even
            // on a null request or a failed exchange.
            response = new SessionKeyInjectionResponse();

            #region Do Process

            // A null request returns RequestDataIsNull without touching the device.
            if (request == null)
            {
                ExecutionResult result = new ExecutionResult();
                result.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return result;
            }

            // DoProcess takes a list of frames; each service here sends exactly one.
            List<byte[]> requestList = new List<byte[]>();
            requestList.Add(POSLinkCommon.Ped.SessionKeyInjectionPacker.Pack(request));

            List<byte[]> responseList = new List<byte[]>();
            InternalExecutionResult internalResult = null;

            internalResult = _communication.DoProcess(requestList, out responseList);

            ExecutionResult executionResult = new ExecutionResult();
            // The internal transport result is mapped to the admin code set before it is checked.
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(internalResult));

            // The response is unpacked only on success; on any other code the caller keeps the
            // empty response created above.
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Only the first response frame is read; any further frames are ignored.
                response = POSLinkCommon.Ped.SessionKeyInjectionUnpacker.UnPack(responseList[0]);
            }

            return executionResult;
            #endregion
        }

        /// <summary>
        /// MacCalculation
        /// </summary>
        /// <param name="request">Request object of the service. The definition of request refer to the definition of corresponding service.</param>
        /// <param name="response">Response object of the service. The definition of response refer to the definition of corresponding service.</param>
        public ExecutionResult MacCalculation(MacCalculationRequest request, out MacCalculationResponse response)
        {
            // Same flow as SessionKeyInjection: empty response first, null check, one frame out,
            // first frame back on success.
            response = new MacCalculationResponse();

            #region Do Process

            if (request == null)
            {
                ExecutionResult result = new ExecutionResult();
                result.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return result;
            }

            List<byte[]> requestList = new List<byte[]>();
            requestList.Add(POSLinkCommon.Ped.MacCalculationPacker.Pack(request));

            List<byte[]> responseList = new List<byte[]>();
            InternalExecutionResult internalResult = null;

            internalResult = _communication.DoProcess(requestList, out responseList);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(internalResult));

            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                response = POSLinkCommon.Ped.MacCalculationUnpacker.UnPack(responseList[0]);
            }

            return executionResult;
            #endregion
        }

        /// <summary>
        /// GetPedInformation
        /// </summary>
        /// <param name="request">Request object of the service. The definition of request refer to the definition of corresponding service.</param>
        /// <param name="response">Response object of the service. The definition of response refer to the definition of corresponding service.</param>
        public ExecutionResult GetPedInformation(GetPedInformationRequest request, out GetPedInformationResponse response)
        {
            // Same flow as SessionKeyInjection, using the GetPedInfo packer and unpacker.
            response = new GetPedInformationResponse();

            #region Do Process

            if (request == null)
            {
                ExecutionResult result = new ExecutionResult();
                result.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return result;
            }

            List<byte[]> requestList = new List<byte[]>();
            requestList.Add(POSLinkCommon.Ped.GetPedInfoPacker.Pack(request));

            List<byte[]> responseList = new List<byte[]>();
            InternalExecutionResult internalResult = null;

            internalResult = _communication.DoProcess(requestList, out responseList);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(internalResult));

            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                response = POSLinkCommon.Ped.GetPedInfoUnpacker.UnPack(responseList[0]);
            }

            return executionResult;
            #endregion
        }

        /// <summary>
        /// IncreaseKsn
        /// </summary>
        /// <param name="request">Request object of the service. The definition of request refer to the definition of corresponding service.</param>
        /// <param name="response">Response object of the service. The definition of response refer to the definition of corresponding service.</param>
        public ExecutionResult IncreaseKsn(IncreaseKsnRequest request, out IncreaseKsnResponse response)
        {
            // Same flow as SessionKeyInjection, using the IncreaseKsn packer and unpacker.
            response = new IncreaseKsnResponse();

            #region Do Process

            if (request == null)
            {
                ExecutionResult result = new ExecutionResult();
                result.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return result;
            }

            List<byte[]> requestList = new List<byte[]>();
            requestList.Add(POSLinkCommon.Ped.IncreaseKsnPacker.Pack(request));

            List<byte[]> responseList = new List<byte[]>();
            InternalExecutionResult internalResult = null;

            internalResult = _communication.DoProcess(requestList, out responseList);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(internalResult));

            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                response = POSLinkCommon.Ped.IncreaseKsnUnpacker.UnPack(responseList[0]);
            }

            return executionResult;
            #endregion
        }

        /// <summary>
        /// CustomDataEncryption
        /// </summary>
        /// <param name="request">Request object of the service. The definition of request refer to the definition of corresponding service.</param>
        /// <param name="response">Response object of the service. The definition of response refer to the definition of corresponding service.</param>
        public ExecutionResult CustomDataEncryption(CustomDataEncryptionRequest request, out CustomDataEncryptionResponse response)
        {
            // Same flow as SessionKeyInjection, using the CustomDataEncryption packer and
            // unpacker.
            response = new CustomDataEncryptionResponse();

            #region Do Process

            if (request == null)
            {
                ExecutionResult result = new ExecutionResult();
                result.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return result;
            }

            List<byte[]> requestList = new List<byte[]>();
            requestList.Add(POSLinkCommon.Ped.CustomDataEncryptionPacker.Pack(request));

            List<byte[]> responseList = new List<byte[]>();
            InternalExecutionResult internalResult = null;

            internalResult = _communication.DoProcess(requestList, out responseList);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(internalResult));

            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                response = POSLinkCommon.Ped.CustomDataEncryptionUnpacker.UnPack(responseList[0]);
            }

            return executionResult;

            #endregion
        }

    }
}
