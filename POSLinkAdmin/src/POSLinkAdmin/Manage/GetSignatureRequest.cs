namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for GetSignature, all fields are required
    /// </summary>
    public class GetSignatureRequest
    {
    }
}
