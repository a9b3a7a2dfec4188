using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using POSLinkCommon;

/**
 * @class    MasterSessionKeyInformation
 * @brief    Data response of master session key information from POSLink admin
 * @dll      POSLinkAdmin.dll
 */

namespace POSLinkAdmin.Ped {
  /**
   * @method   MasterSessionKeyInformation
   * @brief    Data response of master session key information from POSLink admin
   *
   * @param  None
   * @return None
   */
  [Guid("D3208EB0-5280-43D5-9655-655AAED38575")]
  [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
  [DataContract]

  public class MasterSessionKeyInformation {
    /// <summary>
    /// Both fields are plain strings as sent by the terminal; the slot number is not parsed.
    /// </summary>
    private String _keySlot;
    private String _kcv;

    /**
       * Field   KeySlot
       *
       * @type string
       */
    public String KeySlot {
      get {
        return _keySlot;
      }
      set {
        _keySlot = value;
      }
    }

    /// <summary>
    /// This type has no base response members, so numbering starts at 1. An empty slot is mapped to
    /// null and dropped from the output.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 1)]
    internal String keySlot {
      get {
        if (String.IsNullOrEmpty(_keySlot)) {
          return null;
        } else {
          return _keySlot;
        }
      }
      set {
        _keySlot = value;
      }
    }

    /**
       * Filed Kcv
       *
       * @type string
       */
    public String Kcv {
      get {
        return _kcv;
      }
      set {
        _kcv = value;
      }
    }

    /// <summary>
    /// An empty KCV is treated as missing, not as an empty check value.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 2)]
    internal String kcv {
      get {
        if (String.IsNullOrEmpty(_kcv)) {
          return null;
        } else {
          return _kcv;
        }
      }
      set {
        _kcv = value;
      }
    }


  }

}
