/*
 * Service-wide summary: watching flag, total flow count and active flow count.
 */
namespace VelraNor
{
    public class ServiceStatus
    {
        public bool Watching { get; set; }
        public int FlowCount { get; set; }
        public int ActiveFlowCount { get; set; }
    }
}
