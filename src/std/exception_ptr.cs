/*
 * Declares an 8-byte struct with sequential layout whose Destroy method passes the given pointer
 * to Module1.destroy_exception_ptr.
 */
namespace std
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;

    [StructLayout(LayoutKind.Sequential, Size = 8), NativeCppClass]
    internal struct exception_ptr
    {
        [SpecialName]
        public unsafe static void Destroy(exception_ptr* A_0)
        {
            Module1.destroy_exception_ptr(A_0);
        }
    }
}
