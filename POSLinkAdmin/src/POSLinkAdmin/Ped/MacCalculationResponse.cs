/*
 * Holds the reply to a MAC calculation: a result string and a KSN, alongside the code and message
 * from Response. Each has a public property for callers and an internal twin that alone is
 * serialized, turning an empty string into null so it is left out. UnPackJson deserializes a
 * temporary instance from the reply buffer and copies its values onto this one, returning false on
 * any exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using POSLinkCommon;

/**
 * @class    MacCalculationResponse
 * @brief    Mac calculation response data get from POSLink admin
 * @dll      POSLinkAdmin.dll
 */

namespace POSLinkAdmin.Ped {

  /**
   * @method   MacCalculationResponse
   * @brief    Mac calculation response data get from POSLink admin
   *
   * @param  None
   * @return None
   */
  [Guid("79B0EA50-67F7-4D67-928F-7AD5C7063107")]
  [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
  [DataContract]
  public class MacCalculationResponse : Response {
    private String _resultData;
    private String _ksn;

    /**
       * Field   ResultData
       *
       * @type   string
       */
    public String ResultData {
      get {
        return _resultData;
      }
      set {
        _resultData = value;
      }
    }

    /// <summary>
    /// Order 3 and Order 4 put resultData before ksn among this class's members in the contract.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 3)]
    internal String resultData {
      get {
        // With EmitDefaultValue false, this null keeps an empty result out of written JSON.
        if (String.IsNullOrEmpty(_resultData)) {
          return null;
        } else {
          return _resultData;
        }
      }
      set {
        _resultData = value;
      }
    }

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
    /// The same empty-to-null rule as resultData; the raw value is stored by the setter.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 4)]
    internal String ksn {
      get {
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
        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(MacCalculationResponse),
          tool.GetJsonSerializerSettings());
        MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
        // If this is null because ReadObject returned another type, the access on the next line
        // throws and the method returns false.
        MacCalculationResponse response = serializer.ReadObject(stream) as MacCalculationResponse;
        ResponseCode = response.ResponseCode;
        base.ResponseMessage = response.ResponseMessage;
        // Both values are replaced even when missing from the JSON, leaving them null.
        ResultData = response.ResultData;
        Ksn = response.Ksn;
      } catch (Exception) {
        return false;
      }
      return true;
    }


  }

}
