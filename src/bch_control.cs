/* The state of one BCH code: what init_bch builds, encode_bch and decode_bch use, and free_bch frees. */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct bch_control
{
    public int m;           // the field is GF(2^m)
    public int n;           // 2^m - 1: the longest codeword, in bits
    public int t;           // the number of bit errors the code mends
    public int ecc_bits;    // the degree of the generator polynomial
    public int ecc_bytes;   // ceil(ecc_bits / 8)
    public int* a_pow_tab;  // a_pow_tab[i] = alpha^i, i = 0..n
    public int* a_log_tab;  // a_log_tab[alpha^i] = i
    public uint* mod8_tab;  // 4 tables of 256 remainders, ceil(m * t / 32) words each
    public uint* ecc_buf;   // the ECC being computed, left-aligned in ceil(m * t / 32) words
    public uint* ecc_buf2;  // the received ECC, in the same layout
    public int* syn;        // the 2t syndromes
    public int* elp;        // the error locator polynomial, 2t + 1 coefficients
    public int* elp_prev;   // Berlekamp-Massey's previous locator
    public int* elp_tmp;    // a copy of the locator; the root search's running terms
}
