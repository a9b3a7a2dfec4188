/*
 * Exposes the terminal's administrative transactions to COM and .NET callers, sending all of them
 * through one Communication object given to the constructor. Nearly every public method follows
 * the same path: it rejects a null request with RequestDataIsNull, packs the request into a single
 * byte frame, sends it with DoProcess, maps the internal result to an admin ExecutionResult and,
 * only on Ok, unpacks the first reply frame into the out parameter. Each method assigns a new
 * empty response object before doing anything, so callers never get null back. UpdateResourceFile
 * first asks the terminal through GetTerminalInfo which protocol to use, then sends either a
 * multi-frame general request or JSON chunks over a long connection. SaveSignature does no
 * terminal traffic; it writes a signature string to a timestamped file on local disk.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using POSLinkCommon;
using POSLinkCommon.Manage;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// 對端應用透過此類進行Admin類交易操作。
    /// </summary>
    [Guid("D616011E-1B8A-4A0A-B4AD-3C20416EA0F1")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Manage
    {
        /// <summary>
        /// Every transaction method in this class sends through this same instance, which the
        /// constructor stores once.
        /// </summary>
        private Communication _communication;
        private int _protocalFlag;

        /// <summary>
        /// The constructor is internal, so instances are created only inside this assembly. The
        /// communication object is stored without a null check, so a null here shows up as a
        /// NullReferenceException on the first transaction call.
        /// </summary>
        internal Manage(Communication communication, int protocalFlag = 0)
        {
            _communication = communication;
            _protocalFlag = protocalFlag;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Check File交易。
        /// </summary>
        /// <param name="request"> Check File交易請求資料 </param>
        /// <param name="response"> Check File交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult CheckFile(CheckFileRequest request, out CheckFileResponse response)
        {
            // The out value is set before any check, so every return path, including the
            // null-request and failed-communication paths, leaves the caller a fresh empty
            // CheckFileResponse rather than null.
            response = new CheckFileResponse();
            // A null request is rejected before anything is built or sent to the terminal. The
            // caller gets RequestDataIsNull together with the empty response.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            // DoProcess takes a list of frames. A CheckFile request is exactly one frame, built by
            // CheckFilePacker from the request.
            List<byte[]> requestMsgCheckFile = new List<byte[]>();
            requestMsgCheckFile.Add(CheckFilePacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            // DoProcess fills responseMsg with the reply frames. Its internal result decides
            // whether those frames are read at all.
            InternalExecutionResult ier = _communication.DoProcess(requestMsgCheckFile, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            // ParseToAdminExecutionCode translates the internal communication result into the
            // public admin error code the caller sees.
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            // The reply is parsed only on Ok. With any other code the method returns with the
            // response still empty, and responseMsg is never indexed.
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Only the first reply frame is unpacked; any further frames in responseMsg are
                // ignored.
                response = CheckFileUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Delete Image交易。
        /// </summary>
        /// <param name="request"> Delete Image交易請求資料 </param>
        /// <param name="response"> Delete Image交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult DeleteImage(DeleteImageRequest request, out DeleteImageResponse response)
        {
            // Same flow as CheckFile: the caller sees this empty DeleteImageResponse unless the
            // terminal call ends in Ok.
            response = new DeleteImageResponse();
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgDeleteImage = new List<byte[]>();
            // DeleteImagePacker.Pack turns the request into the single frame that is sent.
            requestMsgDeleteImage.Add(DeleteImagePacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgDeleteImage, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // UnPack replaces the default object with one parsed from the first reply frame.
                response = DeleteImageUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟DoSignature交易。
        /// </summary>
        /// <param name="request"> DoSignature交易請求資料 </param>
        /// <param name="response"> DoSignature交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult DoSignature(DoSignatureRequest request, out DoSignatureResponse response)
        {
            response = new DoSignatureResponse();
            // A null request returns RequestDataIsNull at once; no DoSignature frame is built or
            // sent.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgDoSignature = new List<byte[]>();
            // DoSignaturePacker.Pack produces the only frame in the list passed to DoProcess.
            requestMsgDoSignature.Add(DoSignaturePacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgDoSignature, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            // If the mapped code is anything but Ok, the empty DoSignatureResponse created above
            // is what the caller receives.
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                response = DoSignatureUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Get Saf Parameters交易。
        /// </summary>
        /// <param name="response"> Get Saf Parameters交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult GetSafParameters(out GetSafParametersResponse response)
        {
            // This method takes no request object, so it has no null guard. The frame comes from
            // GetSafParametersPacker.Pack() with no input.
            response = new GetSafParametersResponse();

            List<byte[]> requestMsgGetSafParameters = new List<byte[]>();
            requestMsgGetSafParameters.Add(GetSafParametersPacker.Pack());

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgGetSafParameters, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Parses the first reply frame only after the mapped code is Ok.
                response = GetSafParametersUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟GetSignature交易。
        /// </summary>
        /// <param name="response"> GetSignature交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult GetSignature(out GetSignatureResponse response)
        {
            // A parameterless transaction: nothing can be null on input, so the method goes
            // straight to packing.
            response = new GetSignatureResponse();

            List<byte[]> requestMsgGetSignature = new List<byte[]>();
            requestMsgGetSignature.Add(GetSignaturePacker.Pack());

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgGetSignature, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // GetSignatureUnpacker.UnPack reads the first reply frame; on failure the empty
                // GetSignatureResponse is returned instead.
                response = GetSignatureUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Get Variable交易。
        /// </summary>
        /// <param name="request"> Get Variable交易請求資料 </param>
        /// <param name="response"> Get Variable交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult GetVariable(GetVariableRequest request, out GetVariableResponse response)
        {
            response = new GetVariableResponse();
            // The null guard runs before GetVariablePacker is touched, so Pack is never called
            // with null.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgGetVariable = new List<byte[]>();
            // The request is packed into one frame; DoProcess receives a list holding only that
            // frame.
            requestMsgGetVariable.Add(GetVariablePacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgGetVariable, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Only frame 0 of the reply is used to build the GetVariableResponse.
                response = GetVariableUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Init交易。
        /// </summary>
        /// <param name="response"> Init交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult Init(out InitResponse response)
        {
            // Init has no request, so the only failure source is the communication result mapped
            // below.
            response = new InitResponse();

            List<byte[]> requestMsgInit = new List<byte[]>();
            // InitPacker.Pack() builds the frame without any caller data.
            requestMsgInit.Add(InitPacker.Pack());

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgInit, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // On Ok the empty InitResponse is replaced by the unpacked first frame.
                response = InitUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Input Account交易。
        /// </summary>
        /// <param name="request"> Input Account交易請求資料 </param>
        /// <param name="response"> Input Account交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult InputAccount(InputAccountRequest request, out InputAccountResponse response)
        {
            response = new InputAccountResponse();
            // A null request returns RequestDataIsNull with the empty InputAccountResponse, and
            // nothing is sent.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgInputAccount = new List<byte[]>();
            // InputAccountPacker.Pack builds the single request frame from the caller's object.
            requestMsgInputAccount.Add(InputAccountPacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgInputAccount, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // The response is rebuilt from the first reply frame only when the mapped code is
                // Ok.
                response = InputAccountUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Reboot交易。
        /// </summary>
        /// <param name="response"> Reboot交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult Reboot(out RebootResponse response)
        {
            // Reboot takes no request. The empty response is returned as it is unless DoProcess
            // maps to Ok.
            response = new RebootResponse();

            List<byte[]> requestMsgReboot = new List<byte[]>();
            requestMsgReboot.Add(RebootPacker.Pack());

            List<byte[]> responseMsg = new List<byte[]>();
            // The reply to the reboot command is collected in responseMsg like any other
            // transaction.
            InternalExecutionResult ier = _communication.DoProcess(requestMsgReboot, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Only the first reply frame is unpacked into RebootResponse.
                response = RebootUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Reprint交易。
        /// </summary>
        /// <param name="request"> Reprint交易請求資料 </param>
        /// <param name="response"> Reprint交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult Reprint(ReprintRequest request, out ReprintResponse response)
        {
            response = new ReprintResponse();
            // Null requests stop here with RequestDataIsNull, before ReprintPacker runs.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgReprint = new List<byte[]>();
            // One frame, built from the request, is the whole message sent to the terminal.
            requestMsgReprint.Add(ReprintPacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgReprint, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // On Ok, ReprintUnpacker parses frame 0; otherwise the empty ReprintResponse stays
                // in place.
                response = ReprintUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 对端应用呼叫此介面开启ClearCardBuffer交易。
        /// </summary>
        /// <param name="response">ClearCardBuffer交易回应资料</param>
        /// <returns>回传交易执行结果</returns>
        public ExecutionResult ClearCardBuffer(out ClearCardBufferResponse response)
        {
            response = new ClearCardBufferResponse();

            List<byte[]> requestMsg = new List<byte[]>();
            // This method packs with ClearCardBufferPacker.Pack() and takes no request object, so
            // ClearCardBufferRequest.PackJson plays no part here.
            requestMsg.Add(ClearCardBufferPacker.Pack());
            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsg, out responseMsg);
            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            // Same Ok gate as the other methods: responseMsg[0] is read only after a successful
            // mapped result.
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                response = ClearCardBufferUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Reset Screen交易。
        /// </summary>
        /// <param name="response"> Reset Screen交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult ResetScreen(out ResetScreenResponse response)
        {
            // No request object and no null guard; the frame comes from ResetScreenPacker.Pack().
            response = new ResetScreenResponse();

            List<byte[]> requestMsgResetScreen = new List<byte[]>();
            requestMsgResetScreen.Add(ResetScreenPacker.Pack());

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgResetScreen, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // The first reply frame becomes the ResetScreenResponse only when the mapped code
                // is Ok.
                response = ResetScreenUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Set Saf Parameters交易。
        /// </summary>
        /// <param name="request"> Set Saf Parameters交易請求資料 </param>
        /// <param name="response"> Set Saf Parameters交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult SetSafParameters(SetSafParametersRequest request, out SetSafParametersResponse response)
        {
            response = new SetSafParametersResponse();
            // A null request returns RequestDataIsNull before any SAF parameter frame is built.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgSetSafParameters = new List<byte[]>();
            // SetSafParametersPacker.Pack turns the request into the single frame sent.
            requestMsgSetSafParameters.Add(SetSafParametersPacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgSetSafParameters, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Parses only frame 0; on any non-Ok code the empty SetSafParametersResponse is
                // returned.
                response = SetSafParametersUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Set Variable交易。
        /// </summary>
        /// <param name="request"> Set Variable交易請求資料 </param>
        /// <param name="response"> Set Variable交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult SetVariable(SetVariableRequest request, out SetVariableResponse response)
        {
            response = new SetVariableResponse();
            // The null check comes before packing, so SetVariablePacker.Pack always receives a
            // non-null request.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgSetVariable = new List<byte[]>();
            // The list passed to DoProcess holds exactly this one frame.
            requestMsgSetVariable.Add(SetVariablePacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgSetVariable, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // SetVariableUnpacker.UnPack builds the result from the first reply frame.
                response = SetVariableUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Token Administrative交易。
        /// </summary>
        /// <param name="request"> Token Administrative交易請求資料 </param>
        /// <param name="response"> Token Administrative交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult TokenAdministrative(TokenAdministrativeRequest request, out TokenAdministrativeResponse response)
        {
            response = new TokenAdministrativeResponse();
            // A null request returns RequestDataIsNull and leaves the empty
            // TokenAdministrativeResponse in place.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgTokenAdministrative = new List<byte[]>();
            // TokenAdministrativePacker.Pack produces the single frame for this transaction.
            requestMsgTokenAdministrative.Add(TokenAdministrativePacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgTokenAdministrative, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Only reached on Ok; the response is parsed from frame 0.
                response = TokenAdministrativeUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Update Resource File交易。
        /// </summary>
        /// <param name="request"> Update Resource File交易請求資料 </param>
        /// <param name="response"> Update Resource File交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult UpdateResourceFile(UpdateResourceFileRequest request, out UpdateResourceFileResponse response)
        {
            // Holds the result of the capability query first. Every branch then overwrites its
            // error code with the outcome of the transfer, so the returned object reflects the
            // last step taken.
            ExecutionResult executionResult = null;
            // Assigned up front so that a null request, a failed query or a failed transfer all
            // leave the caller an empty, non-null response.
            response = new UpdateResourceFileResponse();
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            // requestMsg and responseMsg carry general-protocol frames, requestJson and
            // responseJson carry JSON chunks; each call uses only one of the two pairs.
            List<byte[]> requestMsg = new List<byte[]>();
            List<byte[]> requestJson = null;
            List<byte[]> responseMsg = new List<byte[]>();
            List<byte[]> responseJson = null;
            GetUpdateFileInfoRsp getUpdateFileInfoRsp = null;

            // first check whether it support JSON ?
            executionResult = GetTerminalInfo(out getUpdateFileInfoRsp);
            // If the capability query itself does not end in Ok, the outer else sends the general
            // protocol, so a terminal that cannot answer the query still receives the request.
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Anything other than an exact "000000" response code sends the general protocol.
                // GetTerminalInfo always returns a non-null object, so the response code is what
                // decides.
                if ((getUpdateFileInfoRsp == null) || (getUpdateFileInfoRsp.responseCode != "000000"))
                {
                    // not support send general protocal
                    requestMsg = UpdateResourceFilePacker.Pack(request);
                    // UpdateResourceFilePacker.Pack returns a whole list of frames here, unlike
                    // the single-frame packers used by the other methods.
                    responseMsg = null;
                    InternalExecutionResult ier = _communication.DoProcess(requestMsg, out responseMsg);
                    executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
                    if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
                    {
                        // The last reply frame, at index Count - 1, is unpacked here rather than
                        // the first.
                        response = UpdateResourceFileUnpacker.UnPack(responseMsg[responseMsg.Count - 1]);
                    }
                }
                else if (getUpdateFileInfoRsp.responseCode == "000000")
                {
                    // Stays 0 if parsing fails, which leaves the packer's own PackageSize
                    // untouched below.
                    int packageSize = 0;
                    try
                    {
                        // base64 need more 0.8 byte for 1 byte, and refer to JSON example, it use 200 for all Json tag size
                        packageSize = int.Parse(getUpdateFileInfoRsp.MaxPackageSize) / 4 * 3 - 200;
                        // Small or negative limits are raised to 1000. For example, "1000" gives
                        // 250 * 3 - 200 = 550, and "-8" gives -2 * 3 - 200 = -206; both become
                        // 1000.
                        if (packageSize < 1000)
                        {
                            packageSize = 1000;
                        }
                    }
                    catch (Exception)
                    {
                        // Reached when MaxPackageSize is null, is not an integer, or is outside
                        // the int range, because int.Parse throws; packageSize keeps its initial
                        // 0.
                        Console.WriteLine("Package size is not a integer.");
                    }

                    // After the clamp above, a size of 0 or less can only come from a failed
                    // parse, so this message is printed in addition to the one in the catch.
                    if (packageSize <= 0)
                    {
                        Console.WriteLine("Package size is 0.");
                    }

                    #region use JSON protocal for update resource file
                    // support JSON to send mass data
                    UpdateResourceFilePacker urp = new UpdateResourceFilePacker();
                    // PackageSize is set only for a positive size, so after a failed parse the
                    // packer keeps whatever value it already holds.
                    if (packageSize > 0)
                    {
                        urp.PackageSize = packageSize;
                    }
                    // PackJson is called on the same instance that received PackageSize above,
                    // unlike the static Pack used on the general path.
                    requestJson = urp.PackJson(request);
                    responseJson = null;
                    // JSON frames go through DoJsonProcess with Communication.ConnectType.Long,
                    // rather than through the DoProcess call used by every other transaction in
                    // this class.
                    InternalExecutionResult ier = _communication.DoJsonProcess(requestJson, out responseJson, Communication.ConnectType.Long, false);
                    executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
                    if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
                    {
                        response = new UpdateResourceFileResponse();
                        // UnPackJson reads the last JSON reply frame, matching the general path's
                        // use of the final frame.
                        response = UpdateResourceFileUnpacker.UnPackJson(responseJson[responseJson.Count - 1]);
                    }
                    #endregion
                }
            }//end of first if
            else
            {
                // can't ask driver use generic protocal
                requestMsg = UpdateResourceFilePacker.Pack(request);
                // Same steps as the general branch above: the full frame list from
                // UpdateResourceFilePacker.Pack goes out, and the last reply is unpacked on Ok.
                responseMsg = null;
                InternalExecutionResult ier = _communication.DoProcess(requestMsg, out responseMsg);
                executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
                if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
                {
                    response = UpdateResourceFileUnpacker.UnPack(responseMsg[responseMsg.Count - 1]);
                }
            }

            // Carries whichever error code the final transfer set, not the code from the
            // capability query.
            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Vas Push Data交易。
        /// </summary>
        /// <param name="request"> Vas Push Data交易請求資料 </param>
        /// <param name="response"> Vas Push Data交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult VasPushData(VasPushDataRequest request, out VasPushDataResponse response)
        {
            response = new VasPushDataResponse();
            // A null request returns RequestDataIsNull before VasPushDataPacker is used.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgVasPushData = new List<byte[]>();
            // The VAS push data is packed into one frame for DoProcess.
            requestMsgVasPushData.Add(VasPushDataPacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgVasPushData, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // On Ok, VasPushDataUnpacker parses the first reply frame; otherwise the empty
                // response is returned.
                response = VasPushDataUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面設置ApplePayVas的設置值。
        /// </summary>
        /// <param name="request"> Set ApplePayVas Parameters交易請求資料 </param>
        /// <param name="response"> Set ApplePayVas Parameters交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult SetApplePayVasParameters(SetApplePayVasParametersRequest request, out SetApplePayVasParametersResponse response)
        {
            response = new SetApplePayVasParametersResponse();
            // Null requests are rejected with RequestDataIsNull and the empty
            // SetApplePayVasParametersResponse.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgSetApplePayVasParameters = new List<byte[]>();
            // SetApplePayVasParametersPacker.Pack builds the only frame sent for this call.
            requestMsgSetApplePayVasParameters.Add(SetApplePayVasParametersPacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgSetApplePayVasParameters, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Frame 0 of the reply is parsed only after the mapped result is Ok.
                response = SetApplePayVasParametersUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面設置GoogleSmartTap的設置值。
        /// </summary>
        /// <param name="request"> Set GoogleSmartTap Parameters交易請求資料 </param>
        /// <param name="response"> Set GoogleSmartTap Parameters交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult SetGoogleSmartTapParameters(SetGoogleSmartTapParametersRequest request, out SetGoogleSmartTapParametersResponse response)
        {
            response = new SetGoogleSmartTapParametersResponse();
            // A null request returns RequestDataIsNull; nothing reaches the terminal.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgSetGoogleSmartTapParameters = new List<byte[]>();
            // SetGoogleSmartTapParametersPacker.Pack produces the single request frame.
            requestMsgSetGoogleSmartTapParameters.Add(SetGoogleSmartTapParametersPacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgSetGoogleSmartTapParameters, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Only the first reply frame is unpacked, and only on Ok.
                response = SetGoogleSmartTapParametersUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Print Batch Report交易。
        /// </summary>
        /// <param name="request"> Print Batch Report交易請求資料 </param>
        /// <param name="response"> Print Batch Report交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult PrintBatchReport(PrintBatchReportRequest request, out PrintBatchReportResponse response)
        {
            response = new PrintBatchReportResponse();
            // Guarding null here keeps PrintBatchReportPacker.Pack from ever receiving a null
            // request.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgPrintBatchReport = new List<byte[]>();
            // The whole print request travels as one frame.
            requestMsgPrintBatchReport.Add(PrintBatchReportPacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgPrintBatchReport, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // PrintBatchReportUnpacker parses frame 0 when the mapped code is Ok.
                response = PrintBatchReportUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟Update Payment Parameters交易。
        /// </summary>
        /// <param name="response"> Update Payment Parameters交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult UpdatePaymentParameters(out UpdatePaymentParametersResponse response)
        {
            // Parameterless, like Init and Reboot: the empty response is returned unless the call
            // maps to Ok.
            response = new UpdatePaymentParametersResponse();

            List<byte[]> requestMsgUpdatePaymentParameters = new List<byte[]>();
            // UpdatePaymentParametersPacker.Pack() builds the frame with no caller input.
            requestMsgUpdatePaymentParameters.Add(UpdatePaymentParametersPacker.Pack());

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgUpdatePaymentParameters, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // The first reply frame becomes the UpdatePaymentParametersResponse.
                response = UpdatePaymentParametersUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟UploadLogs交易。
        /// </summary>
        /// <param name="request"> UploadLogs交易請求資料 </param>
        /// <param name="response"> UploadLogs交易回應資料 </param>
        /// <returns> 回傳交易執行結果 </returns>
        public ExecutionResult UploadLogs(UploadLogsRequest request, out UploadLogsResponse response)
        {
            response = new UploadLogsResponse();
            // Public log upload; unlike the internal UploadLog below, it needs a non-null
            // UploadLogsRequest.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgUploadLogs = new List<byte[]>();
            // UploadLogsPacker.Pack turns the request into the single frame sent.
            requestMsgUploadLogs.Add(UploadLogsPacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgUploadLogs, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Parsed from frame 0 only when the mapped code is Ok.
                response = UploadLogsUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用呼叫此介面開啟ConfigurePin交易。
        /// </summary>
        /// <param name="response">ConfigurePin交易回應資料</param>
        /// <returns>回傳交易執行結果</returns>
        public ExecutionResult ConfigurePin(ConfigurePinRequest request, out ConfigurePinResponse response)
        {
            response = new ConfigurePinResponse();
            // A null request returns RequestDataIsNull together with the empty
            // ConfigurePinResponse.
            if (request == null)
            {
                ExecutionResult erRequestNull = new ExecutionResult();
                erRequestNull.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
                return erRequestNull;
            }

            List<byte[]> requestMsgConfigurePin = new List<byte[]>();
            // ConfigurePinPacker.Pack builds the one frame for this transaction.
            requestMsgConfigurePin.Add(ConfigurePinPacker.Pack(request));

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgConfigurePin, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if (executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // On Ok the first reply frame is unpacked; any other code leaves the default
                // response.
                response = ConfigurePinUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 先詢問是否支援JSON格式
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private ExecutionResult GetTerminalInfo(out GetUpdateFileInfoRsp response)
        {
            // A fresh GetUpdateFileInfoReq with nothing set is enough; its own Pack method builds
            // the single frame.
            GetUpdateFileInfoReq request = new GetUpdateFileInfoReq();
            // Created before the call so the caller always gets a non-null object; when the query
            // fails it is never unpacked.
            response = new GetUpdateFileInfoRsp();

            List<byte[]> requestMsgGetTerminalInfo = new List<byte[]>();
            requestMsgGetTerminalInfo.Add(request.Pack());

            List<byte[]> responseMsg = new List<byte[]>();
            // Uses the plain DoProcess path, so the capability query itself does not depend on
            // JSON support.
            InternalExecutionResult ier = _communication.DoProcess(requestMsgGetTerminalInfo, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if(executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Unlike the other methods, which replace response with an unpacker's result, this
                // one parses frame 0 into the existing object.
                response.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 內部上傳log檔案
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        internal ExecutionResult UploadLog(out UploadLogRsp response)
        {
            // Internal variant with no request object, separate from the public UploadLogs; the
            // frame comes from UploadLogPacker.Pack().
            response = new UploadLogRsp();

            List<byte[]> requestMsgUploadLog = new List<byte[]>();
            requestMsgUploadLog.Add(UploadLogPacker.Pack());

            List<byte[]> responseMsg = new List<byte[]>();
            InternalExecutionResult ier = _communication.DoProcess(requestMsgUploadLog, out responseMsg);

            ExecutionResult executionResult = new ExecutionResult();
            executionResult.SetErrorCode(ExecutionResultTools.ParseToAdminExecutionCode(ier));
            if(executionResult.GetErrorCode() == ExecutionResult.Code.Ok)
            {
                // Only the first reply frame is unpacked, and only on Ok.
                response = UploadLogUnpacker.UnPack(responseMsg[0]);
            }

            return executionResult;
        }

        /// <summary>
        /// 對端應用可以使用此方法保存簽名檔，保存路徑可以自己根據自己的簽單模板配置。
        /// </summary>
        /// <param name="path"> 指定簽名檔存儲路徑。 POSLinkAdmin簽名檔聯動功能，建議CallerReferenceId直接留空不帶，取預設保存的img/receipt地址 </param>
        /// <param name="signature"> Base64編碼的簽名檔二進位內容 </param>
        /// <param name="signatureFileName"> 簽名文件名稱，如果返回的使用預設目錄保存，返回相對目錄檔案名查找，使用reprint功能直接填寫相對路徑，如果返回自定義的檔案路徑完整路徑，返回自定義的檔案路徑 </param>
        /// <returns> 保存結果，返回true表示保存成功，返回false表示保存失敗。 </returns>
        public bool SaveSignature(string path, string signature, out string signatureFileName)
        {
            // Left empty unless the write succeeds, so callers always see "" when false is
            // returned.
            signatureFileName = "";
            // A 14-digit local timestamp (yyyyMMddHHmmss) becomes the base file name. Two saves in
            // the same second resolve their collision through the suffix loop below.
            string currentTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            string shortFileName = "";

            // With no path, files go under img\receipt relative to the process's current
            // directory, and both folders are created when missing.
            if (string.IsNullOrEmpty(path))
            {
                System.IO.DirectoryInfo imgFold = new System.IO.DirectoryInfo("img");
                System.IO.DirectoryInfo receiptFold = new System.IO.DirectoryInfo("img\\receipt");
                if (!imgFold.Exists)
                {
                    imgFold.Create();
                }
                if (!receiptFold.Exists)
                {
                    receiptFold.Create();
                }
                // currentTime now holds the relative path img\receipt\<timestamp>. shortFileName
                // stays empty on this branch, because the returned name is cut from currentTime
                // instead.
                currentTime = @"img\receipt\" + currentTime;
            }
            else
            {
                // A caller-supplied folder must already exist; it is never created, and the method
                // returns false without writing a file.
                System.IO.DirectoryInfo checkFolder = new System.IO.DirectoryInfo(path);
                if (!checkFolder.Exists)
                {
                    return false;
                }
                else
                {
                    // shortFileName keeps the bare timestamp, which is what gets returned for a
                    // custom path, while currentTime becomes the full path used for the file
                    // itself.
                    shortFileName = currentTime;
                    currentTime = System.IO.Path.Combine(path, currentTime);
                }
            }

            String nameIncrease = "";
            String nameIncreaseExt = "";

            // Suffix prefixes for collisions: the full path plus "_" names the file, and the bare
            // name plus "_" names what is returned.
            nameIncreaseExt = currentTime + "_";
            nameIncrease = shortFileName + "_";
            System.IO.FileInfo file = new System.IO.FileInfo(currentTime);
            
            int nameInt = 0;

            // Tries name_0, name_1 and so on until one does not exist. nameInt is used before it
            // is incremented, so the first retry is _0; if <ts> and <ts>_0 both exist, the file
            // becomes <ts>_1.
            while (file.Exists)
            {
                currentTime = nameIncreaseExt + nameInt;
                shortFileName = nameIncrease + nameInt;
                file = new System.IO.FileInfo(currentTime);
                nameInt++;
            }

            try
            {
                // No extension is added, so the file is named only by timestamp and optional
                // suffix.
                System.IO.FileStream fs = file.Create();

                // The Base64 text itself is stored as UTF-8 bytes and is not decoded into binary.
                // Encoding.GetBytes does not emit a byte-order mark, even though the encoder is
                // constructed with true.
                byte[] content = new UTF8Encoding(true).GetBytes(signature);
                fs.Write(content, 0, content.Length);
                fs.Close();

                // In the default case currentTime is img\receipt\<ts>[_n], so the text after the
                // last backslash is the bare file name; the fallback runs only when no backslash
                // is present.
                if (string.IsNullOrEmpty(path))
                {
                    int positionExt = currentTime.LastIndexOf("\\");
                    if (positionExt >= 0)
                    {
                        signatureFileName = currentTime.Substring(positionExt + 1, currentTime.Length - positionExt - 1);
                    }
                    else
                    {
                        signatureFileName = currentTime;
                    }
                }
                else
                {
                    // In the custom-path case shortFileName holds only <ts>[_n] with no backslash,
                    // so the whole name is returned.
                    int positionExt = shortFileName.LastIndexOf("\\");
                    if (positionExt >= 0)
                    {
                        signatureFileName = shortFileName.Substring(positionExt + 1, shortFileName.Length - positionExt - 1);
                    }
                    else
                    {
                        signatureFileName = shortFileName;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from creating or writing the file becomes false, with
                // signatureFileName still empty.
                return false;
            }

            // Reached only after the file is written and signatureFileName is set.
            return true;
        }
    }
}
