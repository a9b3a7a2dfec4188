/*
 * Holds the reply to a dialog with numbered buttons: base response code and message plus the
 * number of the pressed button as a string. ButtonNumber is the public view and buttonNumber is
 * the serialized member at Order 3 over the same field. UnPackJson extracts the payload,
 * deserializes it into a temporary ShowDialogResponse and copies the three values across,
 * returning false if any step throws.
 */
namespace POSLinkAdmin.Form
{
    using POSLinkCommon;
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    [ComVisible(true)]
    [Guid("B6D10B38-B2F4-41CD-8422-84494BDA0CCD")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ShowDialogResponse : Response
    {
        /// <summary>
        ///  1,2 or 3.
        /// </summary>
        private string _buttonNumber;
        /// <summary>
        /// Kept as the string from the reply with no conversion to a number; compare against "1",
        /// "2" or "3" rather than parsing.
        /// </summary>
        public string ButtonNumber
        {
            get
            {
                return this._buttonNumber;
            }
            set
            {
                this._buttonNumber = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string buttonNumber
        {
            // Empty becomes null, so with EmitDefaultValue false an empty button number is left
            // out when this object is serialized.
            get { return string.IsNullOrEmpty(this._buttonNumber) ? null : this._buttonNumber; }
            set { this._buttonNumber = value; }
        }

        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(ShowDialogResponse), tool.GetJsonSerializerSettings());
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                ShowDialogResponse deCls = deseralizer.ReadObject(stream) as ShowDialogResponse;

                this.ResponseCode = deCls.ResponseCode;
                this.ResponseMessage = deCls.ResponseMessage;
                this.ButtonNumber = deCls.ButtonNumber;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
