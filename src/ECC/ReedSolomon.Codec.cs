/* The Reed-Solomon codec's other half: building a code's tables and generator, and finding the symbols in error. */
namespace ECC
{
    using System;

    public partial class ReedSolomon
    {
        #region Private methods

        /// <summary>
        /// Multiplies by adding logs, reduced with Module1.rs_modnn; zero has no log and is caught
        /// first.
        /// </summary>
        private static unsafe int gf_mul(rs_control* rs, int a, int b)
        {
            int retVal;

            retVal = a == 0 || b == 0 ? 0 : rs->alpha_to[Module1.rs_modnn(rs, rs->index_of[a] + rs->index_of[b])];
            return retVal;
        }

        /// <summary>
        /// Divides by subtracting logs; adding nn first keeps the sum from going negative.
        /// </summary>
        private static unsafe int gf_div(rs_control* rs, int a, int b)
        {
            int retVal;

            retVal = a == 0 ? 0 : rs->alpha_to[Module1.rs_modnn(rs, rs->index_of[a] + rs->nn - rs->index_of[b])];
            return retVal;
        }

        private static unsafe rs_control* init_rs_internal(int symsize, int gfpoly, void* gffunc, int fcr, int prim, int nroots)
        {
            int i, j, sr, nn, root;
            rs_control* rs;

            if (symsize < 1 || symsize > 16)
                throw new ArgumentOutOfRangeException("symsize");
            nn = (1 << symsize) - 1;
            if (fcr < 0 || fcr >= nn)
                throw new ArgumentOutOfRangeException("fcr");
            if (nroots < 1 || nroots >= nn)
                throw new ArgumentOutOfRangeException("nroots");
            if (gfpoly >> symsize != 1)
                throw new ArgumentOutOfRangeException("gfpoly");
            if (prim < 1 || prim > nn)
                throw new ArgumentOutOfRangeException("prim");
            // Looks for iprim, the i with i * prim ≡ 1 (mod nn); if prim shares a factor with nn,
            // none exists and the loop runs out. For nn = 255, prim = 11 gives 116, since 1276 = 5
            // * 255 + 1. Writing 1 % nn keeps nn = 1 working.
            for (i = 1; i <= nn && (long)i * prim % nn != 1 % nn; i++)
                ;
            if (i > nn)
                throw new ArgumentOutOfRangeException("prim");

            rs = (rs_control*)Module1.malloc((uint)sizeof(rs_control));
            rs->mm = symsize;
            rs->nn = nn;
            rs->nroots = nroots;
            rs->fcr = fcr;
            rs->prim = prim;
            rs->iprim = i;
            rs->gfpoly = gfpoly;
            rs->users = 1;
            rs->alpha_to = (ushort*)Module1.malloc((uint)((nn + 1) * 2));
            rs->index_of = (ushort*)Module1.malloc((uint)((nn + 1) * 2));
            rs->genpoly = (ushort*)Module1.malloc((uint)((nroots + 1) * 2));

            // Lists the powers of alpha = 2 by shifting and reducing; the loop stops early if sr
            // comes back to 1 before nn steps.
            for (i = 0, sr = 1; i < nn && (i == 0 || sr != 1); i++)
            {
                rs->index_of[sr] = (ushort)i;
                rs->alpha_to[i] = (ushort)sr;
                sr <<= 1;
                if (sr >> symsize != 0)
                    sr ^= gfpoly;
            }
            // Anything short of all nn nonzero elements, ending back at 1, means gfpoly is not
            // primitive.
            if (i != nn || sr != 1)
            {
                free_rs(rs);
                throw new ArgumentOutOfRangeException("gfpoly");
            }
            // nn serves as zero's log, and alpha_to[nn] = 0 maps it back.
            rs->index_of[0] = (ushort)nn;
            rs->alpha_to[nn] = 0;

            rs->genpoly[0] = 1;
            for (i = 0; i < nroots; i++)
            {
                // Multiplies genpoly by (x + root) for root = alpha^((fcr + i) prim): a new
                // leading 1, then each coefficient, top down, takes the one below plus itself
                // times root.
                root = rs->alpha_to[(long)(fcr + i) * prim % nn];
                rs->genpoly[i + 1] = 1;
                for (j = i; j > 0; j--)
                    rs->genpoly[j] = (ushort)(rs->genpoly[j - 1] ^ gf_mul(rs, rs->genpoly[j], root));
                rs->genpoly[0] = (ushort)gf_mul(rs, rs->genpoly[0], root);
            }
            // genpoly is kept in log form, so a zero coefficient becomes nn.
            for (i = 0; i <= nroots; i++)
                rs->genpoly[i] = rs->index_of[rs->genpoly[i]];

            return rs;
        }

        private static unsafe int decode_rs8(rs_control* rs, byte* data, ushort* par, int len, ushort* s, int no_eras, int* eras_pos, ushort invmsk, ushort* corr)
        {
            int i;
            int retVal;
            ushort* wide;

            // The bytes are widened into a temporary ushort copy; data is only read, and the
            // positions and values found come back through eras_pos and corr.
            wide = (ushort*)Module1.malloc((uint)(len * 2));
            for (i = 0; i < len; i++)
                wide[i] = data[i];
            retVal = decode_rs16(rs, wide, par, len, s, no_eras, eras_pos, invmsk, corr);
            Module1.free(wide);
            return retVal;
        }

        private static unsafe int decode_rs16(rs_control* rs, ushort* data, ushort* par, int len, ushort* s, int no_eras, int* eras_pos, ushort invmsk, ushort* corr)
        {
            int i, j, d, L, count, x, xj, even, odd, omega;
            int retVal;
            int nn = rs->nn, nroots = rs->nroots, n = len + nroots;
            ushort* syn, lambda, b, t;

            // Data plus parity must fit in nn symbols; for symsize 8 and 16 roots, that is at most
            // 239 data symbols.
            if (n > nn)
                return -1;
            // One zeroed block holds four arrays of nroots + 1 entries, so lambda and b start at
            // zero past their first coefficient.
            syn = (ushort*)Module1.malloc((uint)(4 * (nroots + 1) * 2));
            Module1.memset(syn, 0, (uint)(4 * (nroots + 1) * 2));
            lambda = syn + nroots + 1;
            b = lambda + nroots + 1;
            t = b + nroots + 1;

            #region Syndromes: the codeword at alpha^((fcr + i) * prim)

            for (i = 0; i < nroots; i++)
            {
                x = rs->alpha_to[(long)(rs->fcr + i) * rs->prim % nn];
                for (j = 0; j < n; j++)
                    syn[i] = (ushort)(gf_mul(rs, syn[i], x) ^ ((j < len ? data[j] : par[j - len]) & nn));
            }

            #endregion

            #region Berlekamp-Massey: the error locator lambda of degree L

            lambda[0] = b[0] = 1;
            L = 0;
            for (i = 0; i < nroots; i++)
            {
                d = syn[i];
                for (j = 1; j <= L; j++)
                    d ^= gf_mul(rs, lambda[j], syn[i - j]);
                // b is multiplied by x every step, even when the discrepancy is zero.
                for (j = nroots; j > 0; j--)
                    b[j] = b[j - 1];
                b[0] = 0;
                if (d == 0)
                    continue;
                // t = lambda - d x b; in characteristic 2, subtracting is XOR.
                for (j = 0; j <= nroots; j++)
                    t[j] = (ushort)(lambda[j] ^ gf_mul(rs, d, b[j]));
                // When the length must grow, b becomes the old lambda divided by d and L becomes i
                // + 1 - L; lambda takes t either way.
                if (2 * L <= i)
                {
                    L = i + 1 - L;
                    for (j = 0; j <= nroots; j++)
                        b[j] = (ushort)gf_div(rs, lambda[j], d);
                }
                Module1.memcpy(lambda, t, (uint)((nroots + 1) * 2));
            }

            #endregion

            #region Chien search and Forney: omega = syn * lambda mod x^L; Y = omega(x) x^fcr / (x lambda'(x)) at each root x

            // t is reused for omega's L coefficients: the product of syn and lambda, cut below
            // x^L.
            for (i = 0; i < L; i++)
            {
                t[i] = 0;
                for (j = 0; j <= i; j++)
                    t[i] ^= (ushort)gf_mul(rs, lambda[j], syn[i - j]);
            }
            count = 0;
            // x steps through alpha^(-prim i), starting at 1; a root at step i marks symbol n - 1
            // - i, counted from the first data symbol.
            for (i = 0, x = 1; i < n; i++, x = gf_div(rs, x, rs->alpha_to[rs->prim % nn]))
            {
                even = odd = omega = 0;
                for (j = 0, xj = 1; j <= L; j++, xj = gf_mul(rs, xj, x))
                {
                    if ((j & 1) != 0)
                        odd ^= gf_mul(rs, lambda[j], xj);
                    else
                        even ^= gf_mul(rs, lambda[j], xj);
                    if (j < L)
                        omega ^= gf_mul(rs, t[j], xj);
                }
                // even + odd is lambda(x), so equal halves mean a root. odd is also x lambda'(x),
                // because in characteristic 2 only odd-degree terms survive differentiation, which
                // is why it is the divisor.
                if (even != odd)
                    continue;
                eras_pos[count] = n - 1 - i;
                corr[count++] = (ushort)gf_div(rs, gf_mul(rs, omega, rs->alpha_to[(long)rs->index_of[x] * rs->fcr % nn]), odd);
            }

            #endregion

            // More than nroots / 2 errors, or fewer roots than lambda's degree, cannot be mended.
            retVal = L > nroots / 2 || count != L ? -1 : count;
            Module1.free(syn);
            return retVal;
        }

        #endregion
    }
}
