/*
 * Serializes a versioned list of command requests into UTF-8 JSON bytes with
 * DataContractJsonSerializer. The caller passes the known types so that each request's
 * object-typed properties value can be serialized as its runtime type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace POSLinkCommon
{
    [DataContract]
    internal class JsonRequestMainModule
    {
        /// <summary>
        /// A null version is left out of the JSON entirely, and Order keeps version ahead of
        /// request.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string version { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal List<JsonRequestModule> request { get; set; }

        internal byte[] Pack(List<Type> knowTypeList)
        {
            DataContractJsonSerializerSettings justTypeInfoSettings = new DataContractJsonSerializerSettings();
            // Suppresses the "__type" hints the serializer would otherwise add for object-typed
            // members.
            justTypeInfoSettings.EmitTypeInformation = EmitTypeInformation.Never;
            justTypeInfoSettings.KnownTypes = knowTypeList;
            justTypeInfoSettings.UseSimpleDictionaryFormat = true;
            MemoryStream stream1 = new MemoryStream();
            UTF8Encoding utf8Encoding = new UTF8Encoding(false);
            // Disposing the writer also closes stream1; ToArray below still works on a closed
            // MemoryStream.
            using (StreamWriter streamWriter = new StreamWriter(stream1, utf8Encoding))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(this.GetType(), justTypeInfoSettings);
                ser.WriteObject(streamWriter.BaseStream, this);
            }
            byte[] b = stream1.ToArray();
            string str = utf8Encoding.GetString(b);
            // The serializer escapes forward slashes, so a value such as "a\/b" is turned back
            // into "a/b" before re-encoding.
            str = str.Replace("\\/", "/");
            b = Encoding.UTF8.GetBytes(str);
            return b;
        }
    }
}
