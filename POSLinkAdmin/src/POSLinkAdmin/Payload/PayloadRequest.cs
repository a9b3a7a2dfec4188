using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using POSLinkCommon;

/**
 * @class    PayloadRequest
 * @brief    payload request for POSLink admin
 * @dll      POSLinkAdmin.dll
 */

namespace POSLinkAdmin.Payload {

  /**
   * @method   PayloadRequest
   * @brief    payload request for POSLink admin
   *
   * @param    None
   * @return   None
   */
  [Guid("B2F27BDD-12A9-418A-A664-D667D0897F28")]
  [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
  [DataContract]
  public class PayloadRequest : Request {
    /// <summary>
    /// The payload string is passed to the terminal as it stands, with no check on its content.
    /// </summary>
    private String _payload;

    /**
        * Field   Payload
        * @type   string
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
    /// Order 1: unlike the response types, a request has no base members numbered before it.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 1)]
    internal String payload {
      get {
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

    /// <summary>
    /// An empty or null payload gives the same frame as no request body, since the getter maps ""
    /// to null.
    /// </summary>
    internal byte[] PackJson() {
      Tool tool = new Tool();
      if (payload != null) {
        return tool.PackFrame(this, "Payload");
      } else {
        return tool.PackFrame(null, "Payload");
      }
    }


  }

}
