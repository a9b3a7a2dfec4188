/*
 * Holds an optional pin type for a ConfigurePin command and turns it into a request frame. The
 * enum property and the serialized string property share one field. PackJson passes the object to
 * the frame builder only when that field is non-empty, and passes null otherwise.
 */
using POSLinkAdmin.Const;
using POSLinkCommon;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// ConfigurePin Request
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("BDBE9C26-9723-4C1C-B7D7-1296A75C443F")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ConfigurePinRequest : Request
    {
        string _configurePinType;

        /// <summary>
        /// Configure Pin Type
        /// </summary>
        public ConfigurePinType ConfigurePinType
        {
            get { return Common.ParseStringToConfigurePinType(_configurePinType); }
            set { this._configurePinType = Common.ParseConfigurePinTypeToString(value); }
        }

        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string configurePinType
        {
            get
            {
                // An empty string becomes null, so with EmitDefaultValue off the member is dropped
                // instead of being written as an empty value.
                if (string.IsNullOrEmpty(_configurePinType))
                    return null;

                return _configurePinType;
            }
            set { _configurePinType = value; }
        }

        internal byte[] PackJson()
        {
            Tool joTool = new Tool();
            if (configurePinType != null)
                return joTool.PackFrame(this, "ConfigurePin");
            return joTool.PackFrame(null, "ConfigurePin");
        }
    }
}
