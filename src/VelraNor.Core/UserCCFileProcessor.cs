/*
 * A BasicFileProcessor subclass whose only member chains to the base constructor.
 */
namespace VelraNor
{
    public class UserCCFileProcessor : BasicFileProcessor
    {
        public UserCCFileProcessor():base()
        {
        }

    }
}
