/*
 * Plain data holder for one cost centre, with every column, the TVA code and NewId included, kept
 * as a string.
 */
namespace VelraNor
{
    /// <summary>
    /// Centre de coût (table CCs)
    /// </summary>
    public class TelratroCC
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public string TVACode { get; set; }
        public string Status { get; set; }
        public string NewId { get; set; }
    }
}
