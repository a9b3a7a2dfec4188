/*
 * Reads the result of a CustomDataEncryption command back from a response buffer. UnPackJson
 * extracts the JSON payload with JsonResponseMainModule.GetProperty and deserializes it into a
 * fresh instance through its data-contract members. It then copies the response code, message and
 * encrypted result onto the instance it was called on.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace POSLinkAdmin.Ped
{
    /// <summary>
    /// CustomDataEncryption Response
    /// </summary>
    [ComVisible(true)]
    [Guid("F21D9FA9-3896-4CFB-B0F3-C06E95CA415E")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class CustomDataEncryptionResponse : Response
    {

        #region Properties

        private string _encryptionResultData;

        /// <summary>
        /// Encryption Result
        /// </summary>
        public string EncryptionResultData { get { return _encryptionResultData; } set { _encryptionResultData = value; } }

        #endregion

        /// <summary>
        /// Order 3 places this member after lower-ordered members in the contract. An empty result
        /// reads as null, so it is not emitted.
        /// </summary>
        [DataMember(Name = "encryptionResultData", EmitDefaultValue = false, Order = 3)]
        internal string encryptionResultData { get { return (string.IsNullOrEmpty(_encryptionResultData)) ? null : _encryptionResultData; } set { _encryptionResultData = value; } }

        #region UnPackJson

        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();

                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(CustomDataEncryptionResponse), tool.GetJsonSerializerSettings());

                System.IO.MemoryStream stream = new System.IO.MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));
                // If the payload deserializes to something other than this type, the as cast
                // yields null and the next line throws, which the catch turns into false.
                CustomDataEncryptionResponse transactionResult = deserializer.ReadObject(stream) as CustomDataEncryptionResponse;

                ResponseCode = transactionResult.ResponseCode;
                ResponseMessage = transactionResult.ResponseMessage;
                EncryptionResultData = transactionResult.EncryptionResultData;
            }
            catch (Exception)
            {
                // Any exception from extraction, deserialization or copying is swallowed and
                // reported only as false, with the exception itself discarded.
                return false;
            }

            return true;
        }
        #endregion
    }
}
