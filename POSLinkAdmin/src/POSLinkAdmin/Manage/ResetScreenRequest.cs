namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for ResetScreen, all fields are required
    /// </summary>
    public class ResetScreenRequest
    {
    }
}
