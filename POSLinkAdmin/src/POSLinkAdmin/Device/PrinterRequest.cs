using POSLinkCommon;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Device
{
    /// <summary>
    /// Class PrinterRequest
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("378F1045-998D-4728-B82A-25BDF3EC8B88")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PrinterRequest : Request
    {
        /// <summary>
        /// Kept as a string so that it can be sent unchanged. No numeric check is made on the copy
        /// count here.
        /// </summary>
        private string _printCopy;
        private string _printData;

        /// <summary>
        /// Gets or sets PrintCopy.
        /// How many copies to be printed: This filed is mandatory when PrintData field. Only valid for Celero C20
        /// </summary>
        public string PrintCopy
        {
            get { return _printCopy; }
            set { _printCopy = value; }
        }

        /// <summary>
        /// Empty strings become null so that unset fields are left out of the JSON.
        /// </summary>
        [DataMember(Name="printCopy", EmitDefaultValue= false, Order=1)]
        internal string printCopy
        {
            get { return string.IsNullOrEmpty(_printCopy) ? null : _printCopy; }
            set { _printCopy = value; }
        }

        /// <summary>
        /// Gets or sets PrintData.
        /// XML format which has 2 layers tags: first one is FormattedData, 
        /// second is TextLine where text message to be printed, 
        /// refer to table 1 XML Format Page 22
        /// </summary>
        public string PrintData
        {
            get { return _printData; }
            set { _printData = value; }
        }

        /// <summary>
        /// The XML payload is sent as one JSON string value, and the serializer escapes its quotes
        /// and markup.
        /// </summary>
        [DataMember(Name="printData", EmitDefaultValue= false, Order=2)]
        internal string printData
        {
            get { return string.IsNullOrEmpty(_printData) ? null : _printData; }
            set { _printData = value; }
        }

        /// <summary>
        /// If either field is set, the object is serialized with both of its members. If neither is
        /// set, the frame carries only the command name.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();
            if (printCopy != null) return tool.PackFrame(this, "Printer");
            if (printData != null) return tool.PackFrame(this, "Printer");
            return tool.PackFrame(null, "Printer");
        }
    }
}
