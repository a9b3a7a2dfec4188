/*
 * Builds the frame for a GetSafParameters command, which has no fields, so PackJson always passes
 * null as the body along with the command name.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// GetSafParameters Request
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("84F65EC0-0400-4B71-B569-D60BA6466A6C")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class GetSafParametersRequest : Request
    {
        internal byte[] PackJson()
        {
            Tool joTool = new Tool();
            return joTool.PackFrame(null, "GetSafParameters");
        }
    }
}
