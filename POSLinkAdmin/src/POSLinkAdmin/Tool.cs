/*
 * Builds JSON request frames for admin commands. The constructor gathers the known types from
 * ToolForAdmin and ToolForAdminOnly. PackFrame wraps one command and its properties in a version
 * "2.00" frame and packs it. GetJsonSerializerSettings supplies the same type list for the
 * serializer.
 */
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using POSLinkCommon;

namespace POSLinkAdmin
{
	internal class Tool
	{
		internal Tool()
		{
			KnowTypeList = new List<System.Type>();
			KnowTypeList.AddRange(ToolForAdmin.KnowTypeList);
			KnowTypeList.AddRange(ToolForAdminOnly.KnowTypeList);
		}

		internal byte[] PackFrame(object property, string command)
		{
			JsonRequestModule request = new JsonRequestModule();
			request.command = command;
			request.properties = property;

			JsonRequestMainModule frame = new JsonRequestMainModule();
			frame.version = "2.00";
			frame.request = new List<JsonRequestModule>();
			frame.request.Add(request);

			// Pack receives the static list on Common, so this instance's types are appended to it
			// first, letting the serializer resolve the property object's runtime type.
			Common.KnowTypeList.AddRange(KnowTypeList);
			return frame.Pack(Common.KnowTypeList);
		}

		#region Json serializer settings
		internal DataContractJsonSerializerSettings GetJsonSerializerSettings()
		{
			DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings();
			// With type hints never emitted, the JSON has no "__type" entries, and reading it back
			// relies on the declared types and KnownTypes.
			settings.EmitTypeInformation = EmitTypeInformation.Never;
			settings.KnownTypes = KnowTypeList;
			settings.UseSimpleDictionaryFormat = true;

			return settings;
		}

		internal List<System.Type> KnowTypeList;
		#endregion
	}
}
