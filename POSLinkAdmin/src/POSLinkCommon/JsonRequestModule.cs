/*
 * One request entry: a command name, then an untyped properties object, each left out of the JSON
 * when null.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace POSLinkCommon
{
    [DataContract]
    internal class JsonRequestModule
    {
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string command { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal object properties { get; set; }
    }
}
