/*
 * Name and active flag of one flow, as GetFlowStatuses reports them.
 */
namespace VelraNor
{
    public class FlowStatus
    {
        public string Name { get; set; }
        public bool Active { get; set; }
    }
}
