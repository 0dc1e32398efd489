/* The state of one Reed-Solomon code: what init_rs_internal builds, encode_rs8/16 and decode_rs8/16 use, and free_rs frees. */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct rs_control
{
    public int mm;            // bits per symbol: the field is GF(2^mm)
    public int nn;            // 2^mm - 1: symbols per codeword at the most
    public ushort* alpha_to;  // alpha_to[i] = alpha^i, i = 0..nn - 1; alpha_to[nn] = 0
    public ushort* index_of;  // index_of[alpha^i] = i; index_of[0] = nn
    public ushort* genpoly;   // the generator's nroots + 1 coefficients in index form, genpoly[0] the constant term
    public int nroots;        // parity symbols per codeword
    public int fcr;           // the first consecutive root, as a power of alpha^prim
    public int prim;          // the roots are alpha^((fcr + i) * prim)
    public int iprim;         // prim * iprim = 1 modulo nn
    public int gfpoly;        // the field's primitive polynomial
    public int users;         // free_rs frees the tables when this comes to 0
}
