/*
 * Declares a processor with only an empty constructor, inheriting everything from
 * BasicFileProcessor.
 */
namespace VelraNor
{
    public class TrainingFileProcessor : BasicFileProcessor
    {
        public TrainingFileProcessor()
        {
        }
    }

}
