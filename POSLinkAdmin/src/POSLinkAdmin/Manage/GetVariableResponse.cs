/*
 * Holds up to five variable values and a multi-merchant block read back from the terminal. Each
 * value has an internal data member property, which DataContractJsonSerializer uses, and a public
 * property for callers; both share one field. UnPackJson parses the reply into a temporary
 * GetVariableResponse and copies the response code, message and all six values onto this instance.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace POSLinkAdmin.Manage
{
    [DataContract]
    [Guid("9B1337DB-761F-4CD1-9B38-BAA9D805EA3F")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class GetVariableResponse : Response
    {
        /// <summary>
        /// Variable value 1
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string variableValue1
        {
            get
            {
                // An empty value becomes null so that, with EmitDefaultValue false, it is left out
                // of written JSON.
                if (string.IsNullOrEmpty(_variableValue1))
                {
                    return null;
                }

                return _variableValue1;
            }
            set
            {
                _variableValue1 = value;
            }
        }
        /// <summary>
        /// Single store for variableValue1 and VariableValue1, so both always show the same text.
        /// </summary>
        private string _variableValue1;
        /// <summary>
        /// Variable value 1
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string VariableValue1
        {
            get
            {
                // Returns the stored text directly, so an empty string from the reply stays empty
                // here instead of becoming null.
                return _variableValue1;
            }
            set
            {
                _variableValue1 = value;
            }
        }

        /// <summary>
        /// Variable value 2
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string variableValue2
        {
            get
            {
                // Same empty-to-null rule as variableValue1; each of the five slots is handled
                // alike and independently.
                if (string.IsNullOrEmpty(_variableValue2))
                {
                    return null;
                }

                return _variableValue2;
            }
            set
            {
                _variableValue2 = value;
            }
        }
        private string _variableValue2;
        /// <summary>
        /// Variable value 2
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string VariableValue2
        {
            get
            {
                return _variableValue2;
            }
            set
            {
                _variableValue2 = value;
            }
        }

        /// <summary>
        /// Variable value 3
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string variableValue3
        {
            get
            {
                if (string.IsNullOrEmpty(_variableValue3))
                {
                    return null;
                }

                return _variableValue3;
            }
            set
            {
                _variableValue3 = value;
            }
        }
        private string _variableValue3;
        /// <summary>
        /// Variable value 3
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string VariableValue3
        {
            get
            {
                return _variableValue3;
            }
            set
            {
                _variableValue3 = value;
            }
        }

        /// <summary>
        /// Variable value 4
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string variableValue4
        {
            get
            {
                if (string.IsNullOrEmpty(_variableValue4))
                {
                    return null;
                }

                return _variableValue4;
            }
            set
            {
                _variableValue4 = value;
            }
        }
        private string _variableValue4;
        /// <summary>
        /// Variable value 4
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string VariableValue4
        {
            get
            {
                return _variableValue4;
            }
            set
            {
                _variableValue4 = value;
            }
        }

        /// <summary>
        /// Variable value 5
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal string variableValue5
        {
            get
            {
                if (string.IsNullOrEmpty(_variableValue5))
                {
                    return null;
                }

                return _variableValue5;
            }
            set
            {
                _variableValue5 = value;
            }
        }
        private string _variableValue5;
        /// <summary>
        /// Variable value 5
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string VariableValue5
        {
            get
            {
                return _variableValue5;
            }
            set
            {
                _variableValue5 = value;
            }
        }

        /// <summary>
        /// Multi merchant
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 8)]
        internal Util.MultiMerchant multiMerchant
        {
            get
            {
                return _multiMerchant;
            }
            set
            {
                _multiMerchant = value;
            }
        }
        /// <summary>
        /// Object-valued member: it is serialized without an empty check, since null already
        /// suppresses it.
        /// </summary>
        private Util.MultiMerchant _multiMerchant;
        /// <summary>
        /// Multi merchant
        /// </summary>
        public Util.MultiMerchant MultiMerchant
        {
            get
            {
                return _multiMerchant;
            }
            set
            {
                _multiMerchant = value;
            }
        }
        /// <summary>
        /// Returns true once the parsed values are copied. Returns false when the result is not a
        /// GetVariableResponse or when reading throws; exceptions are not passed on.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                var tool = new Tool();
                // JSON keys must match the internal names, variableValue1 to variableValue5 and
                // multiMerchant, because no Name is set on the data members.
                DataContractJsonSerializer oDataContractJsonSerializer = new DataContractJsonSerializer(typeof(GetVariableResponse), tool.GetJsonSerializerSettings());
                // Parses only the bytes that JsonResponseMainModule.GetProperty takes from the
                // buffer.
                MemoryStream ms = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));
                var tempResponse = oDataContractJsonSerializer.ReadObject(ms) as GetVariableResponse;
                if (null!=tempResponse)
                {
                    ResponseCode = tempResponse.ResponseCode;
                    ResponseMessage = tempResponse.ResponseMessage;
                    // Plain string copies: no conversion, so each value keeps the exact text that
                    // was deserialized.
                    VariableValue1 = tempResponse.VariableValue1;
                    VariableValue2 = tempResponse.VariableValue2;
                    VariableValue3 = tempResponse.VariableValue3;
                    VariableValue4 = tempResponse.VariableValue4;
                    VariableValue5 = tempResponse.VariableValue5;
                    // The multi-merchant value is assigned from the temporary object, not rebuilt.
                    MultiMerchant = tempResponse.MultiMerchant;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Any failure while reading or copying is reported only as false.
                return false;
            }
        }
    }
}
