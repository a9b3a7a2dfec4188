using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using POSLinkCommon;

/**
 * @class    Payload
 * @brief    Payload serve with all transactions thar relate to client payload application
 * @dll      POSLinkAdmin.dll
 */

namespace POSLinkAdmin.Payload {

  /**
   * @method   Payload
   * @brief    construction for Payload 
   *
   * @param    communication    connection channel, which connect to POSLink device.
   * @param    protocalFlag     reserving flag for certain protocol.
   * @return	 None
   */
  [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
  [Guid("FD067D5A-AA2E-42E1-A38F-1BD8788F2369")]
  public class Payload {

    private POSLinkCommon.Communication _communication;
    private int _protocalFlag;

    /// <summary>
    /// protocalFlag is stored here but not read by DoPayload.
    /// </summary>
    internal Payload(POSLinkCommon.Communication communication, int protocalFlag = 0) {
      _communication = communication;
      _protocalFlag = protocalFlag;
    }

    /**
      * @method   DoPayload
      * @brief    Payload
      *
      * @param    request    PayloadRequest request object, see PayloadRequest.
      * @param    response   PayloadResponse response object, se PayloadResponse.
      * @return   ExecutionResult Error code, see ExecutionResult.Code.
      */
    public ExecutionResult DoPayload(PayloadRequest request, out PayloadResponse response) {
      // response is always assigned first, so an out caller gets a non-null object even on error.
      response = new PayloadResponse();
      // A null request returns RequestDataIsNull without touching the connection.
      if (request == null) {
        ExecutionResult executionResult = new ExecutionResult();
        executionResult.SetErrorCode(ExecutionResult.Code.RequestDataIsNull);
        return executionResult;
      }
      // Exactly one packed frame is sent for each call.
      List<byte[]> request_list = new List<byte[]>() {
        POSLinkCommon.Payload.PayloadPacker.Pack(request)
      };
      List<byte[]> response_list = new List<byte[]>();
      POSLinkCommon.InternalExecutionResult internal_result = _communication.DoProcess(request_list, out response_list);
      ExecutionResult result = new ExecutionResult();
      result.SetErrorCode(POSLinkCommon.ExecutionResultTools.ParseToAdminExecutionCode(internal_result));
      // The answer is read only on success; then response_list[0] is taken, so at least one frame
      // is expected. On any other code, response stays the empty object from the start.
      if (result.GetErrorCode() == ExecutionResult.Code.Ok) {
        response = POSLinkCommon.Payload.PayloadUnpacker.UnPack(response_list[0]);
      }
      return result;
    }


  }

}
