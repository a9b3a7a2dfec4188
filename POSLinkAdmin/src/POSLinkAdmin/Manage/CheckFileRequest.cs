namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for CheckFile, all fields are required.
    /// </summary>
    public class CheckFileRequest
    {
        /// <summary>
        /// File Name
        /// </summary>
        public string FileName { get; set; } = "";
    }
}
