/*
 * Turns a reply into an UpdateResourceFileResponse, either from U+001C-separated text (UnPack) or
 * from JSON (UnPackJson). UnPack decodes ISO-8859-1, removes three leading and two trailing
 * characters and keeps items 2 and 3 as response code and message; UnPackJson takes the property
 * section via JsonResponseMainModule.GetProperty and deserializes it with the settings built by
 * GetJsonSerializerSettings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using POSLinkAdmin;
using POSLinkAdmin.Manage;
using System.Runtime.Serialization.Json;
using System.IO;

namespace POSLinkCommon.Manage {
    internal class UpdateResourceFileUnpacker {
        internal static UpdateResourceFileResponse UnPack(byte[] buffer) {
            UpdateResourceFileResponse updateResourceFileRsp = new UpdateResourceFileResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 4);

            updateResourceFileRsp.ResponseCode = dataList[2];
            updateResourceFileRsp.ResponseMessage = dataList[3];
            return updateResourceFileRsp;
        }
        /// <summary>
        /// Any exception during extraction or deserialization yields null, and the as cast also
        /// gives null when the result is of another type.
        /// </summary>
        internal static UpdateResourceFileResponse UnPackJson(byte[] buffer) {
            UpdateResourceFileResponse updateResourceFileResponse = null;
            try {
                Tool tool = new Tool();
                DataContractJsonSerializerSettings deseSettings = GetJsonSerializerSettings(tool.KnowTypeList);
                DataContractJsonSerializer dcj = new DataContractJsonSerializer(typeof(UpdateResourceFileResponse), deseSettings);
                Stream stream1 = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                updateResourceFileResponse = dcj.ReadObject(stream1) as UpdateResourceFileResponse;
            }
            catch (Exception) {
                return null;
            }
            return updateResourceFileResponse;
        }
        /// <summary>
        /// The settings emit no type information, accept the given known types, and read
        /// dictionaries as plain JSON objects keyed by name.
        /// </summary>
        internal static DataContractJsonSerializerSettings GetJsonSerializerSettings(List<Type> knowTypeList) {
            var jsonSerializerSettings = new DataContractJsonSerializerSettings
            {
                EmitTypeInformation = System.Runtime.Serialization.EmitTypeInformation.Never,
                KnownTypes = knowTypeList,
                UseSimpleDictionaryFormat = true
            };
            return jsonSerializerSettings;
        }
    }
}
