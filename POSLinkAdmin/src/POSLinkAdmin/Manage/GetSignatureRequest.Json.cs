/*
 * Builds the frame for a GetSignature command, which has no settable fields, so PackJson always
 * passes null as the body together with the command name.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// GetSignature Request
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("49473E47-6B05-4E29-BD45-9B4F36D89A19")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class GetSignatureRequest : Request
    {
        internal byte[] PackJson()
        {
            Tool joTool = new Tool();
            return joTool.PackFrame(null, "GetSignature");
        }
    }
}
