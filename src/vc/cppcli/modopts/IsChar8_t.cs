/*
 * Declares an empty internal class with only a default constructor.
 */
namespace vc.cppcli.modopts
{
    internal class IsChar8_t
    {
        public IsChar8_t()
        {
        }
    }
}
