namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for GetSafParameters, all fields are required
    /// </summary>
    public class GetSafParametersRequest
    {
    }
}
