namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for ClearCardBuffer, all fields are required
    /// </summary>
    public class ClearCardBufferRequest
    {
    }
}
