namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for DeleteImage, all fields are required.
    /// </summary>
    public class DeleteImageRequest
    {
        /// <summary>
        /// <para>Image Name </para>
        /// <para>If If field is empty delete all images</para>
        /// </summary>
        public string ImageName { get; set; } = "";
    }
}
