/*
 * Pulls values out of a JSON response by searching for fixed substrings rather than parsing it.
 * GetJsonModule narrows the text to one object inside the outermost brackets; the two public
 * methods then look for the command and properties keys in that object. Every failed search gives
 * an empty string instead of throwing.
 */
using System;

namespace POSLinkCommon
{
    internal class JsonResponseModule
    {
        internal static string GetCommandName(string sourceMsg)
        {
            string targetModule = GetJsonModule(sourceMsg);
            if(string.IsNullOrEmpty(targetModule)) {
                return "";
            }
            String targetCommandName = "";
            // The 10 added here is the length of "command": with its quotes, so the index lands on
            // the value's opening quote. For {"command":"X"} the key starts at 1, giving 11; the
            // closing quote is found at 13, and Substring(12, 1) yields X. This assumes no space
            // after the colon.
            int commandNameBeginIndex = targetModule.IndexOf("\"command\":") + 10;
            int commandNameEndIndex = targetModule.IndexOf("\"", commandNameBeginIndex + 1);

            if ((commandNameBeginIndex >= 0) && (commandNameEndIndex > 0) && (commandNameEndIndex > commandNameBeginIndex))
            {
                targetCommandName = targetModule.Substring(commandNameBeginIndex + 1, commandNameEndIndex - commandNameBeginIndex - 1);
            }
            else
            {
                return "";
            }
            return targetCommandName;
        }
        internal static string GetProperties(string sourceMsg)
        {
            string targetModule = GetJsonModule(sourceMsg);
            if(string.IsNullOrEmpty(targetModule)) {
                return "";
            }
            // Dropping the outer braces makes LastIndexOf("}") find the end of the properties
            // object instead of the module's own closing brace.
            targetModule = targetModule.Substring(1, targetModule.Length - 2);
            String propertyJsonSetting = "";
            // The 13 is the length of "properties": with its quotes, so the begin index lands on
            // the value's opening brace. For "properties":{"a":1} the inclusive substring up to
            // the last brace is {"a":1}.
            int propertyBeginIndex = targetModule.IndexOf("\"properties\":") + 13;
            int propertyEndIndex = targetModule.LastIndexOf("}");

            if ((propertyBeginIndex >= 0) && (propertyEndIndex > 0) && (propertyEndIndex > propertyBeginIndex))
            {
                propertyJsonSetting = targetModule.Substring(propertyBeginIndex, propertyEndIndex - propertyBeginIndex + 1);
            }
            else
            {
                return "";
            }
            return propertyJsonSetting;
        }

        private static string GetJsonModule(string sourceMsg)
        {
            String targetModule = "";
            // The first "[" and last "]" frame the request array; the first "{" and last "}"
            // within that frame are then taken as the module, so several modules would be returned
            // together as one span.
            int moduleBeginIndex = sourceMsg.IndexOf("[");
            int moduleEndIndex = sourceMsg.LastIndexOf("]");

            if ((moduleBeginIndex >= 0) && (moduleEndIndex > 0) && (moduleEndIndex > moduleBeginIndex))
            {
                targetModule = sourceMsg.Substring(moduleBeginIndex, moduleEndIndex - moduleBeginIndex + 1);
            }
            else
            {
                return "";
            }
            moduleBeginIndex = targetModule.IndexOf("{");
            moduleEndIndex = targetModule.LastIndexOf("}");

            if ((moduleBeginIndex >= 0) && (moduleEndIndex > 0) && (moduleEndIndex > moduleBeginIndex))
            {
                targetModule = targetModule.Substring(moduleBeginIndex, moduleEndIndex - moduleBeginIndex + 1);
                return targetModule;
            }
            else
            {
                return "";
            }
        }
    }
}
