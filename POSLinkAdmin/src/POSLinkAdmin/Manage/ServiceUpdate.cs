/*
 * Holds one update record; ServiceUpdatePacker writes its three properties in declaration order.
 */
namespace POSLinkAdmin.Manage
{
    public class ServiceUpdate
    {
        public string UpdateId { get; set; }

        public UpdateOperation UpdateOperation { get; set; }

        public string UpdatePayload { get; set; }
    }
}
