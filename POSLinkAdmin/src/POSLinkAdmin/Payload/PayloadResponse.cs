/*
 * Holds the reply to a payload request: one string alongside the code and message inherited from
 * Response. UnPackJson fills an existing instance from a reply buffer by deserializing a temporary
 * copy and moving its values across.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using POSLinkCommon;

/**
 * @class    PayloadResponse
 * @brief    payload response from POSLink admin
 * @dll      POSLinkAdmin.dll
 */

namespace POSLinkAdmin.Payload {

  /**
   * @method   PayloadResponse
   * @brief    payload response from POSLink admin
   *
   * @param    None
   * @return   None
   */
  [Guid("15958C16-221F-4588-8A07-1280B5AA5B05")]
  [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
  [DataContract]
  public class PayloadResponse : Response {
    private String _payload;

    /**
        * Field   Payload
        * @type    string
        */
    public String Payload {
      get {
        return _payload;
      }
      set {
        _payload = value;
      }
    }

    /// <summary>
    /// Only this internal member is in the data contract, so the JSON name is "payload"; the public
    /// Payload property is not serialized.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 3)]
    internal String payload {
      get {
        // An empty string becomes null, so with EmitDefaultValue false an empty payload is left
        // out of any written JSON.
        if (String.IsNullOrEmpty(_payload)) {
          return null;
        } else {
          return _payload;
        }
      }
      set {
        _payload = value;
      }
    }

    internal bool UnPackJson(byte[] buffer) {
      try {
        Tool tool = new Tool();
        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PayloadResponse),
          tool.GetJsonSerializerSettings());
        MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
        // If ReadObject yields something other than a PayloadResponse, the cast gives null and the
        // next line throws; the catch then returns false.
        PayloadResponse response = serializer.ReadObject(stream) as PayloadResponse;
        ResponseCode = response.ResponseCode;
        base.ResponseMessage = response.ResponseMessage;
        Payload = response.Payload;
      } catch (Exception) {
        // The instance is left unchanged, because the only line that can throw after ReadObject is
        // the first access to response.
        return false;
      }
      return true;
    }


  }

}
