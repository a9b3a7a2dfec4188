using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Util
{
    /// <summary>
    /// Exposed to COM with a fixed GUID and an auto-dual interface, so COM clients bind to this
    /// layout; changing the GUID or member order breaks them.
    /// </summary>
    [ComVisible(true)]
    [Guid("85AE60CA-4DF8-4C96-B569-0C62412F42FE")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class StbButton
    {

        #region Properties

        /// <summary>
        /// One backing string serves both the public Name and the serialized name member, so
        /// setting either changes the other.
        /// </summary>
        private string _name;

        /// <summary>
        /// Name of button, it would be shown on screen.
        /// </summary>
        public string Name { get { return _name; } set { _name = value; } }

        #endregion

        /// <summary>
        /// Name of button.
        /// </summary>
        [DataMember(Name = "name", EmitDefaultValue = false, Order = 1)]
        internal string name { get { return (string.IsNullOrEmpty(_name)) ? null : _name; } set { _name = value; } }

        #region Properties

        /// <summary>
        /// Holds the color text as given; the serialized member drops it when empty.
        /// </summary>
        private string _color;

        /// <summary>
        /// Backcolor of button.
        /// </summary>
        public string Color { get { return _color; } set { _color = value; } }

        #endregion

        /// <summary>
        /// Backcolor of button.
        /// </summary>
        [DataMember(Name = "color", EmitDefaultValue = false, Order = 2)]
        internal string color { get { return (string.IsNullOrEmpty(_color)) ? null : _color; } set { _color = value; } }

        #region Properties

        /// <summary>
        /// Stored as the wire string, not the enum, so the serialized member can send it as is and
        /// the public HardKey converts on each get and set.
        /// </summary>
        private string _hardKey;

        /// <summary>
        /// Refer to Const.HardKey for available options.
        /// </summary>
        public Const.HardKey HardKey { get { return (Const.HardKey)POSLinkCommon.Common.ParseStringToHardKey(_hardKey); } set { _hardKey = POSLinkCommon.Common.ParseHardKeyToString((Const.HardKey)value); } }

        #endregion

        /// <summary>
        /// Refer to Const.HardKey for available options.
        /// </summary>
        [DataMember(Name = "hardKey", EmitDefaultValue = false, Order = 3)]
        internal string hardKey { get { return (string.IsNullOrEmpty(_hardKey)) ? null : _hardKey; } set { _hardKey = value; } }

    }
}
