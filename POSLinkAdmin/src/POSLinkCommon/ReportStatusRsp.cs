/*
 * Reads a status reply from JSON. Two property pairs share backing fields. The camelCase pair
 * carries the DataMember attributes and so matches the JSON keys statusCode and statusMessage,
 * while the PascalCase pair is what code uses; both read and write the same value.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace POSLinkCommon
{
	[DataContract]
	class ReportStatusRsp
	{
        string _statusCode;
        internal string StatusCode
        {
            get { return _statusCode; }
            set { _statusCode = value; }
        }

        /// <summary>
        /// EmitDefaultValue false leaves a null code out when the object is written.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string statusCode
        {
            get { return _statusCode; }
            set { _statusCode = value; }
        }

        string _statusMessage;
        internal string StatusMessage
        {
            get { return _statusMessage; }
            set { _statusMessage = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal string statusMessage
        {
            get { return _statusMessage; }
            set { _statusMessage = value; }
        }

        /// <summary>
        /// Returns true once the code and message are copied from the parsed object. Any exception
        /// gives false and leaves the fields unchanged, including the NullReferenceException raised
        /// when ReadObject yields no ReportStatusRsp.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                var knowTypeList = new POSLinkCommon.KnowTypeListForCommon();
                DataContractJsonSerializer serializerRsp = new DataContractJsonSerializer(typeof(POSLinkCommon.ReportStatusRsp), POSLinkCommon.Common.GetJsonSerializerSettings(knowTypeList.KnowTypeList));
                // Only the bytes returned by JsonResponseMainModule.GetProperty are parsed, not
                // the whole buffer.
                MemoryStream streamRspProperty = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));

                ReportStatusRsp result = serializerRsp.ReadObject(streamRspProperty) as ReportStatusRsp;

                this.StatusCode = result.StatusCode;
                this.StatusMessage = result.StatusMessage;

            }
            catch (Exception)
            {
                return false;
            }
            return true;

        }
        
    }
}
