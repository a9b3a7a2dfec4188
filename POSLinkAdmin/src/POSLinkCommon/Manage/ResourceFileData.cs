/*
 * Holds the fields of one resource-file transfer frame for data-contract serialisation and hands
 * itself to UpdateResourceFilePacker.PackFrame under "UpdateResourceFile". Each value lives in a
 * PascalCase auto-property. A lowercase twin carries the DataMember attribute, writes through to
 * it and reads back null for an empty string. With EmitDefaultValue false, the serialiser
 * therefore leaves out empty fields, and Order 1 to 5 fixes the order of the members it writes.
 */
namespace POSLinkCommon.Manage
{
    // ResourceFileData 特別寫是為了包通用PackJson function
    [System.Runtime.Serialization.DataContract]
    internal class ResourceFileData
    {
        /// <summary>
        /// The raw value is not serialised itself, because DataContract members are opt-in.
        /// </summary>
        internal string PackageType { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        internal string packageType
        {
            // An empty string maps to null so that the member is left out; for example, a
            // PackageType of "" produces no packageType member.
            get
            {
                if(string.IsNullOrEmpty(this.PackageType))
                    return null;
                else
                    return this.PackageType;
            }
            set
            {
                this.PackageType = value;
            }
        }

        internal string Offset { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 2)]
        internal string offset
        {
            get
            {
                if(string.IsNullOrEmpty(this.Offset))
                    return null;
                else
                    return this.Offset;
            }
            set
            {
                this.Offset = value;
            }
        }

        internal string Flag { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 3)]
        internal string flag
        {
            get
            {
                if(string.IsNullOrEmpty(this.Flag))
                    return null;
                else
                    return this.Flag;
            }
            set
            {
                this.Flag = value;
            }
        }

        internal string TargetDevice { get; set; }
        /// <summary>
        /// The attribute still applies to targetDevice below, because the blank line does not
        /// detach it.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 4)]

        internal string targetDevice
        {
            get
            {
                if(string.IsNullOrEmpty(this.TargetDevice))
                    return null;
                else
                    return this.TargetDevice;
            }
            set
            {
                this.TargetDevice = value;
            }
        }

        internal string Data { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 5)]
        internal string data
        {
            get
            {
                if(string.IsNullOrEmpty(this.Data))
                    return null;
                else
                    return this.Data;
            }
            set
            {
                this.Data = value;
            }
        }

        internal ResourceFileData()
        {
        }

        /// <summary>
        /// Passes this instance if any of the five getters is non-null, and null otherwise, so an
        /// object whose fields are all empty or null is handed over as null. Every non-null branch
        /// makes the same call, and the check order only decides which test matches first.
        /// </summary>
        internal byte[] PackJson()
        {
            if(this.packageType != null)
                return UpdateResourceFilePacker.PackFrame(this, "UpdateResourceFile");
            else if(this.offset != null)
                return UpdateResourceFilePacker.PackFrame(this, "UpdateResourceFile");
            else if(this.flag != null)
                return UpdateResourceFilePacker.PackFrame(this, "UpdateResourceFile");
            else if(this.targetDevice != null)
                return UpdateResourceFilePacker.PackFrame(this, "UpdateResourceFile");
            else if(this.data != null)
                return UpdateResourceFilePacker.PackFrame(this, "UpdateResourceFile");
            else
                return UpdateResourceFilePacker.PackFrame(null, "UpdateResourceFile");
        }
    }
}
