/*
 * Builds the custom data encryption request frame: STX, the command and fixed "1.65" fields, then
 * five FS-separated request fields, then ETX. The string is passed to Common.AddStxAndLrc for the
 * bytes returned.
 */
using POSLinkAdmin.Ped;
using System.Resources;

namespace POSLinkCommon.Ped
{
	internal class CustomDataEncryptionPacker
	{
        internal static byte[] Pack(CustomDataEncryptionRequest request)
        {
            
            // Encryption type and work mode go through Common converters, while key index, user
            // data and init vector are appended as they are; a null member leaves an empty field.
            return Common.AddStxAndLrc("\u0002"
                            + "A90"
                            + "\u001C"
                            + "1.65"
                            + "\u001C"
                            + Common.ParseCustomDataEncryptionTypeToString(request.DataEncryptionType)
                            + "\u001C"
                            + Common.ParseCustomDataWorkModeToString(request.WorkMode)
                            + "\u001C"
                            + request.KeyIndex
                            + "\u001C"
                            + request.UserData
                            + "\u001C"
                            + request.InitVector
                            + "\u0003"
                            );
        }
	}
}
