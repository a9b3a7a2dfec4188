/*
 * Holds the signature data returned by the terminal as a Base64 string, filled by UnPackJson from
 * a JSON reply through a temporary deserialized instance.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace POSLinkAdmin.Manage
{
    [DataContract]
    [Guid("2B1B35AF-F493-4765-911D-3D8FC7E43853")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class GetSignatureResponse : Response
    {
        /// <summary>
        /// Signature data (Base64 string)
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string signatureData
        {
            get
            {
                // Empty signature data becomes null so EmitDefaultValue false omits it from
                // written JSON.
                if (string.IsNullOrEmpty(_signatureData))
                {
                    return null;
                }

                return _signatureData;
            }
            set
            {
                _signatureData = value;
            }
        }
        /// <summary>
        /// Holds the text as received; nothing here decodes the Base64 or checks that it is valid.
        /// </summary>
        private string _signatureData;

        /// <summary>
        /// Signature data (Base64 string)
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string SignatureData
        {
            get
            {
                // Returns an empty string unchanged, unlike the internal getter, which turns it
                // into null.
                return _signatureData;
            }
            set
            {
                _signatureData = value;
            }
        }
        /// <summary>
        /// Returns true after copying the code, message and signature from the parsed reply.
        /// Returns false if parsing yields no GetSignatureResponse or throws.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                var tool = new Tool();
                DataContractJsonSerializer oDataContractJsonSerializer = new DataContractJsonSerializer(typeof(GetSignatureResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));
                var tempResponse = oDataContractJsonSerializer.ReadObject(ms) as GetSignatureResponse;
                if (null != tempResponse)
                {
                    ResponseCode = tempResponse.ResponseCode;
                    ResponseMessage = tempResponse.ResponseMessage;
                    // The string is assigned as is, so a large signature is not copied character
                    // by character.
                    SignatureData = tempResponse.SignatureData;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
