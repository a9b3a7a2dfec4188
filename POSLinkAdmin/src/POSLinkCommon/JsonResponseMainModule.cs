/*
 * Decodes a UTF-8 response, extracts the properties JSON text of its command module, and returns
 * that text as UTF-8 bytes.
 */
using System;
using System.Text;

namespace POSLinkCommon
{
    internal class JsonResponseMainModule
    {
        internal static byte[] GetProperty(byte[] data)
        {
            string sourceMsg = Encoding.UTF8.GetString(data);
            String commandName = JsonResponseModule.GetCommandName(sourceMsg);
            String targetProperties = JsonResponseModule.GetProperties(sourceMsg);
            return Encoding.UTF8.GetBytes(targetProperties);
        }
    }
}
