namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for Reboot, all fields are required
    /// </summary>
    public class RebootRequest
    {


    }

}
