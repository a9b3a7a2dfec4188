/*
 * Holds one usage record; ServiceUsagePacker writes its four properties in declaration order.
 */
namespace POSLinkAdmin.Manage
{
    public class ServiceUsage
    {
        public string UsageId { get; set; }

        public ServiceState State { get; set; }

        public string Title { get; set; }

        public string Describe { get; set; }
    }
}
