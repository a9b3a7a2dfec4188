/*
 * Holds the reply to a KSN increase: one KSN string alongside the code and message inherited from
 * Response. UnPackJson deserializes a temporary instance from the reply buffer and copies its
 * values onto this one, returning false instead of throwing on any error.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using POSLinkCommon;

/**
 * @class    IncreaseKsnResponse
 * @brief    Increase ksn response data get from POSLink admin
 * @dll      POSLinkAdmin.dll
 */

namespace POSLinkAdmin.Ped {

  /**
   * @method   IncreaseKsnResponse
   * @brief    Increase ksn response data get from POSLink admin
   *
   * @param    None
   * @return   None
   */
  [Guid("7D55E0AD-AF5D-4245-ACDA-45FBD05761EE")]
  [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
  [DataContract]
  public class IncreaseKsnResponse : Response {
    private String _ksn;

    /**
       * Field   Ksn
       *
       * @type   string
       */
    public String Ksn {
      get {
        return _ksn;
      }
      set {
        _ksn = value;
      }
    }

    /// <summary>
    /// Only this internal member is part of the JSON contract; Order 3 places it within this
    /// class's members.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 3)]
    internal String ksn {
      get {
        // An empty KSN becomes null, so EmitDefaultValue false drops it from any written JSON.
        if (String.IsNullOrEmpty(_ksn)) {
          return null;
        } else {
          return _ksn;
        }
      }
      set {
        _ksn = value;
      }
    }

    internal bool UnPackJson(byte[] buffer) {
      try {
        Tool tool = new Tool();
        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(IncreaseKsnResponse),
          tool.GetJsonSerializerSettings());
        MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
        // A cast that fails gives null, and the next line then throws into the catch.
        IncreaseKsnResponse response = serializer.ReadObject(stream) as IncreaseKsnResponse;
        ResponseCode = response.ResponseCode;
        base.ResponseMessage = response.ResponseMessage;
        Ksn = response.Ksn;
      } catch (Exception) {
        // Every exception, including one from malformed JSON, ends here and is reported only as
        // false.
        return false;
      }
      return true;
    }


  }

}
