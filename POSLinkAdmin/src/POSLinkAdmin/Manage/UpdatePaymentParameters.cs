namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for UpdatePaymentParameters, all fields are required
    /// </summary>
    public class UpdatePaymentParameters
    {



    }
}
