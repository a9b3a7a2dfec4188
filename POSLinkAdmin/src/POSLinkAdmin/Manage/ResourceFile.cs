using POSLinkCommon;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Public form of a resource file chunk. Each value is carried over into ResourceFileData,
    /// where empty strings are left out of the serialized output.
    /// </summary>
    public class ResourceFile
    {
        /// <summary>
        /// File type need to update.
        /// </summary>
        public string PackageType { get; set; }

        /// <summary>
        /// If the resource data length exceeds the mtu value, it will use <see cref="Offset"/> to identify where the next transaction should be transferred
        /// </summary>
        public string Offset { get; set; }

        /// <summary>
        /// <para> 0 = Data dose not reach end of file. (Default resource data length is mtu value)</para>
        /// <para> 1 = Data reaches end of file. (End of file, which means it is last frame of data).</para>
        /// <para> If data reaches end of file, terminal will start parsing.</para>
        /// </summary>
        public string Flag { get; set; }

        /// <summary>
        /// <para> End device need to update,the equipment attribute please refer to appendix:<see cref="ManageErrorCode.CommonErrorCode.DataNotPass"/>. </para>
        /// <para> Example: </para>
        /// <para> Terminal send file to pin pad, device == PP. </para>
        /// <para> Pin pad send file to terminal, device == POS. </para>
        /// </summary>
        public string TargetDevice { get; set; }

        /// <summary>
        /// The next batch of data after pass the file header
        /// </summary>
        public string Data { get; set; }
    }
}
