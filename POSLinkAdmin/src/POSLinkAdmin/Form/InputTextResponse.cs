/*
 * Holds the terminal's reply to a text input prompt: the response code and message from Response
 * plus the entered text. Text is the public property and text is the serialized member at Order 3;
 * both read and write the same field. UnPackJson deserializes the JSON payload into a temporary
 * instance, copies the three values onto this one, and returns false if any step throws.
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
    [Guid("7F88EA27-DD74-4720-B757-89FEEBD9447B")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class InputTextResponse : Response
    {
        private string _text;
        public string Text
        {
            get
            {
                return this._text;
            }
            set
            {
                this._text = value;
            }
        }
        /// <summary>
        /// Returns null for an empty string, so with EmitDefaultValue false an empty text is left
        /// out of serialized JSON instead of being written as "".
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string text
        {
            get { return string.IsNullOrEmpty(this._text) ? null : this._text; }
            set { this._text = value; }
        }

        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(InputTextResponse), tool.GetJsonSerializerSettings());
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                InputTextResponse deCls = deseralizer.ReadObject(stream) as InputTextResponse;

                this.ResponseCode = deCls.ResponseCode;
                this.ResponseMessage = deCls.ResponseMessage;
                // Copied through the public property, so an empty string that was received stays
                // empty rather than turning into null.
                this.Text = deCls.Text;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
