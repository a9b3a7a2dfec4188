using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using POSLinkCommon;

/**
 * @class    SessionKeyInjectionResponse
 * @brief    Response data of session key injection response from POSLink admin
 * @dll      POSLinkAdmin.dll
 */

namespace POSLinkAdmin.Ped {

  /**
   * @method   SessionKeyInjectionResponse
   * @brief    Response data of session key injection response from POSLink admin
   *
   * @param    None
   * @return   None
   */
  [Guid("5AD07381-F3E3-43B3-87E9-BF8DBF1A5513")]
  [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
  [DataContract]
  public class SessionKeyInjectionResponse : Response {
    /// <summary>
    /// The response has no data of its own, so only the result code and message are taken over. Any
    /// exception, or a null from the as cast, gives false.
    /// </summary>
    internal bool UnPackJson(byte[] buffer) {
      try {
        Tool tool = new Tool();
        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SessionKeyInjectionResponse),
          tool.GetJsonSerializerSettings());
        MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
        SessionKeyInjectionResponse response = serializer.ReadObject(stream) as SessionKeyInjectionResponse;
        // ResponseCode and ResponseMessage come from the base Response contract; with no other
        // members, success depends only on them.
        ResponseCode = response.ResponseCode;
        base.ResponseMessage = response.ResponseMessage;
      } catch (Exception) {
        return false;
      }
      return true;
    }


  }

}
