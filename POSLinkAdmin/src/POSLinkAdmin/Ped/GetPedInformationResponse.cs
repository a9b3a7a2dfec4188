/*
 * Describes a reply that reports PED key storage: four available-slot counts as strings, four
 * arrays of MasterSessionKeyInformation and two arrays of DukptKeyInformation, plus the code and
 * message from Response. Each value has a public property for callers and an internal lower-case
 * twin that is the only member the JSON serializer sees. UnPackJson deserializes a temporary
 * instance from the reply buffer and copies every value onto this one, reporting any failure as
 * false rather than throwing.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using POSLinkCommon;

/**
 * @class    GetPedInformationResponse
 * @brief    Get ped information response data get from POSLink admin
 * @dll      POSLinkAdmin.dll
 */

namespace POSLinkAdmin.Ped {

  /**
   * @method   GetPedInformationResponse
   * @brief    Get ped information response data get from POSLink admin
   *
   * @param  None
   * @return None
   */
  [Guid("5975B628-215A-4FC7-AF82-555656C423BC")]
  [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
  [DataContract]
  public class GetPedInformationResponse : Response {
    /// <summary>
    /// The four counts are stored as strings exactly as received, with no numeric parsing or range
    /// check.
    /// </summary>
    private String _masterAvailableKeySlotCount;
    private String _sessionAvailableKeySlotCount;
    private String _dukptAvailableKeySlotCount;
    private String _aesDukptAvailableKeySlotCount;
    /// <summary>
    /// The key arrays share the same reference as the deserialized temporary, since UnPackJson
    /// assigns them without copying.
    /// </summary>
    private MasterSessionKeyInformation[] _tmk;
    private MasterSessionKeyInformation[] _tpk;
    private MasterSessionKeyInformation[] _tak;
    private MasterSessionKeyInformation[] _tdk;
    private DukptKeyInformation[] _dukptKey;
    private DukptKeyInformation[] _aesDukptKey;

    /**
       * Field   MasterAvailableKeySlotCount
       *
       * @type string
       */
    public String MasterAvailableKeySlotCount {
      get {
        return _masterAvailableKeySlotCount;
      }
      set {
        _masterAvailableKeySlotCount = value;
      }
    }

    /// <summary>
    /// The Order values 3 to 12 fix the sequence of these members within this class's part of the
    /// contract.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 3)]
    internal String masterAvailableKeySlotCount {
      get {
        // Empty maps to null so that, with EmitDefaultValue false, an empty count is omitted when
        // serializing. The same rule holds for the other three count strings.
        if (String.IsNullOrEmpty(_masterAvailableKeySlotCount)) {
          return null;
        } else {
          return _masterAvailableKeySlotCount;
        }
      }
      set {
        _masterAvailableKeySlotCount = value;
      }
    }

    /**
       * Field   SessionAvailableKeySlotCount
       *
       * @type string
       */
    public String SessionAvailableKeySlotCount {
      get {
        return _sessionAvailableKeySlotCount;
      }
      set {
        _sessionAvailableKeySlotCount = value;
      }
    }

    [DataMember(EmitDefaultValue = false, Order = 4)]
    internal String sessionAvailableKeySlotCount {
      get {
        if (String.IsNullOrEmpty(_sessionAvailableKeySlotCount)) {
          return null;
        } else {
          return _sessionAvailableKeySlotCount;
        }
      }
      set {
        _sessionAvailableKeySlotCount = value;
      }
    }

    /**
       * Field   DukptAvailableKeySlotCount
       *
       * @type   string
       */
    public String DukptAvailableKeySlotCount {
      get {
        return _dukptAvailableKeySlotCount;
      }
      set {
        _dukptAvailableKeySlotCount = value;
      }
    }

    [DataMember(EmitDefaultValue = false, Order = 5)]
    internal String dukptAvailableKeySlotCount {
      get {
        if (String.IsNullOrEmpty(_dukptAvailableKeySlotCount)) {
          return null;
        } else {
          return _dukptAvailableKeySlotCount;
        }
      }
      set {
        _dukptAvailableKeySlotCount = value;
      }
    }

    /**
       * Field   AesDukptAvailableKeySlotCount
       *
       * @type   string
       */
    public String AesDukptAvailableKeySlotCount {
      get {
        return _aesDukptAvailableKeySlotCount;
      }
      set {
        _aesDukptAvailableKeySlotCount = value;
      }
    }

    [DataMember(EmitDefaultValue = false, Order = 6)]
    internal String aesDukptAvailableKeySlotCount {
      get {
        if (String.IsNullOrEmpty(_aesDukptAvailableKeySlotCount)) {
          return null;
        } else {
          return _aesDukptAvailableKeySlotCount;
        }
      }
      set {
        _aesDukptAvailableKeySlotCount = value;
      }
    }

    /**
       * Field   Tmk
       *
       * @type   MasterSessionKeyInformation[]
       */
    public MasterSessionKeyInformation[] Tmk {
      get {
        return _tmk;
      }
      set {
        _tmk = value;
      }
    }

    /// <summary>
    /// Unlike the string members, the arrays have no empty-to-null mapping: a null array is
    /// omitted, but an empty array is still written as [].
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 7)]
    internal MasterSessionKeyInformation[] tmk {
      get {
        return _tmk;
      }
      set {
        _tmk = value;
      }
    }

    /**
       * Field   Tpk
       *
       * @type   MasterSessionKeyInformation[]
       */
    public MasterSessionKeyInformation[] Tpk {
      get {
        return _tpk;
      }
      set {
        _tpk = value;
      }
    }

    [DataMember(EmitDefaultValue = false, Order = 8)]
    internal MasterSessionKeyInformation[] tpk {
      get {
        return _tpk;
      }
      set {
        _tpk = value;
      }
    }

    /**
       * Field   Tak
       *
       * @type   MasterSessionKeyInformation[]
       */
    public MasterSessionKeyInformation[] Tak {
      get {
        return _tak;
      }
      set {
        _tak = value;
      }
    }

    [DataMember(EmitDefaultValue = false, Order = 9)]
    internal MasterSessionKeyInformation[] tak {
      get {
        return _tak;
      }
      set {
        _tak = value;
      }
    }

    /**
       * Field   Tdk
       *
       * @type   MasterSessionKeyInformation[]
       */
    public MasterSessionKeyInformation[] Tdk {
      get {
        return _tdk;
      }
      set {
        _tdk = value;
      }
    }

    [DataMember(EmitDefaultValue = false, Order = 10)]
    internal MasterSessionKeyInformation[] tdk {
      get {
        return _tdk;
      }
      set {
        _tdk = value;
      }
    }

    /**
       * Field   DukptKey
       *
       * @type   DukptKeyInformation[]
       */
    public DukptKeyInformation[] DukptKey {
      get {
        return _dukptKey;
      }
      set {
        _dukptKey = value;
      }
    }

    [DataMember(EmitDefaultValue = false, Order = 11)]
    internal DukptKeyInformation[] dukptKey {
      get {
        return _dukptKey;
      }
      set {
        _dukptKey = value;
      }
    }

    /**
       * Field   AesDukptKey
       *
       * @type   DukptKeyInformation[]
       */
    public DukptKeyInformation[] AesDukptKey {
      get {
        return _aesDukptKey;
      }
      set {
        _aesDukptKey = value;
      }
    }

    [DataMember(EmitDefaultValue = false, Order = 12)]
    internal DukptKeyInformation[] aesDukptKey {
      get {
        return _aesDukptKey;
      }
      set {
        _aesDukptKey = value;
      }
    }

    /// <summary>
    /// The serializer reads only the bytes that JsonResponseMainModule.GetProperty returns from the
    /// buffer, not the raw buffer itself.
    /// </summary>
    internal bool UnPackJson(byte[] buffer) {
      try {
        Tool tool = new Tool();
        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(GetPedInformationResponse),
          tool.GetJsonSerializerSettings());
        MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
        // A null result from the cast makes the next line throw a NullReferenceException, which is
        // caught below.
        GetPedInformationResponse response = serializer.ReadObject(stream) as GetPedInformationResponse;
        ResponseCode = response.ResponseCode;
        base.ResponseMessage = response.ResponseMessage;
        // Strings arrive through the internal setters unchanged, so an empty string in the JSON
        // stays empty here.
        MasterAvailableKeySlotCount = response.MasterAvailableKeySlotCount;
        SessionAvailableKeySlotCount = response.SessionAvailableKeySlotCount;
        DukptAvailableKeySlotCount = response.DukptAvailableKeySlotCount;
        AesDukptAvailableKeySlotCount = response.AesDukptAvailableKeySlotCount;
        // A key group absent from the JSON stays null on the temporary, and that null replaces any
        // array already held.
        Tmk = response.Tmk;
        Tpk = response.Tpk;
        Tak = response.Tak;
        Tdk = response.Tdk;
        DukptKey = response.DukptKey;
        AesDukptKey = response.AesDukptKey;
      } catch (Exception) {
        // Any failure in reading, casting or copying is turned into false; if it happens at the
        // first access to response, this instance has not yet been changed.
        return false;
      }
      return true;
    }


  }

}
