/* Module1's globals for BCH_Dhara: the four fixed BCH codes over GF(2^13), primitive polynomial
   x^13 + x^4 + x^3 + x + 1, each generator the product of the minimal polynomials of alpha^1..alpha^2t. */
internal static partial class Module1
{
    internal static readonly bch_def bch_1bit = new bch_def(0x201bUL, 13, 2);
    internal static readonly bch_def bch_2bit = new bch_def(0x4d5154bUL, 26, 4);
    internal static readonly bch_def bch_3bit = new bch_def(0xbaf5b2bdedUL, 39, 5);
    internal static readonly bch_def bch_4bit = new bch_def(0x14523043ab86abUL, 52, 7);
}
