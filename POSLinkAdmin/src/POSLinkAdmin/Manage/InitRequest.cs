namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for Init, all fields are required
    /// </summary>
    public class InitRequest
    {


    }

}
