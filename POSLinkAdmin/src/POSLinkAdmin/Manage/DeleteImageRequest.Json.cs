/*
 * Carries the name of an image to delete and packs it into a DeleteImage request frame. The public
 * and serialized properties read one field. PackJson hands the object over only when the name is
 * non-empty, and passes null otherwise.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// DeleteImage Request
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("C03B12D3-6BCC-46AC-BD04-CC881F211DA0")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class DeleteImageRequest : Request
    {
        string _imageName;

        /// <summary>
        /// Image Name
        /// </summary>
        public string ImageName
        {
            get { return this._imageName; }
            set { this._imageName = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string imageName
        {
            get
            {
                if (string.IsNullOrEmpty(_imageName))
                    return null;

                return _imageName;
            }
            set { _imageName = value; }
        }

        internal byte[] PackJson()
        {
            Tool joTool = new Tool();
            // A name of "" counts as unset here, because the serialized getter turns it into null.
            if (imageName != null)
                return joTool.PackFrame(this, "DeleteImage");
            return joTool.PackFrame(null, "DeleteImage");
        }
    }
}
