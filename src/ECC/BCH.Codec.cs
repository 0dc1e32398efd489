/*
 * Builds the unmanaged tables of a binary BCH code and locates flipped bits with them. init_bch
 * checks m and t before allocating one bch_control, fills the field tables through build_gf,
 * multiplies out the generator and precomputes mod8_tab for byte-at-a-time remainders, freeing the
 * control before each later throw. decode_bch needs such a control: it recomputes the remainder
 * with encode_bch, turns it into syndromes, finds the locator by Berlekamp-Massey and searches its
 * roots. Its syndromes and locators live in the control's own buffers, so each call overwrites the
 * last.
 */
namespace ECC
{
    using System;

    /* The other half of BCH: building a code (init_bch) and finding the flipped bits (decode_bch). */
    public partial class BCH : CodeCorrection
    {
        #region Private methods

        /// <summary>
        /// Multiplies by adding logs modulo n; zero has no log, so it is caught first. For example
        /// alpha^3 times alpha^(n-1) reads a_pow_tab[2].
        /// </summary>
        private static unsafe int gf_mul(bch_control* bch, int a, int b)
        {
            return (a == 0 || b == 0) ? 0 : bch->a_pow_tab[(bch->a_log_tab[a] + bch->a_log_tab[b]) % bch->n];
        }

        /* Fills a_pow_tab and a_log_tab from prim_poly; false when prim_poly is not a primitive polynomial of degree m. */
        private static unsafe bool build_gf(bch_control* bch, uint prim_poly)
        {
            uint x = 1;

            if ((prim_poly >> bch->m) != 1U)
                return false;
            for (int i = 0; i < bch->n; ++i)
            {
                // x reaching 0, or coming back to 1 before n steps, shows the powers of alpha do
                // not cover all n nonzero elements.
                if (x == 0 || (x == 1 && i > 0))
                    return false;
                bch->a_pow_tab[i] = (int)x;
                bch->a_log_tab[x] = i;
                x <<= 1;
                if ((x >> bch->m) != 0)
                    x ^= prim_poly;
            }
            bch->a_pow_tab[bch->n] = 1;
            return x == 1;
        }

        private static unsafe bch_control* init_bch(int m, int t, uint prim_poly)
        {
            bch_control* bch;
            int i, j, k, w, nwords, deg = 0;
            int n = (1 << m) - 1;

            if (m < 2 || m > 16)
                throw new ArgumentOutOfRangeException("m");
            if (t < 1 || t >= (n + 1) / 2)
                throw new ArgumentOutOfRangeException("t");

            bch = (bch_control*)Module1.malloc((uint)sizeof(bch_control));
            Module1.memset(bch, 0, (uint)sizeof(bch_control));
            bch->m = m;
            bch->n = n;
            bch->t = t;
            bch->a_pow_tab = (int*)Module1.malloc((uint)((n + 1) * 4));
            bch->a_log_tab = (int*)Module1.malloc((uint)((n + 1) * 4));

            if (prim_poly == 0U)
            {
                // With no polynomial given, odd candidates from x^m + 1 upward are tried in turn;
                // adding 2 keeps the constant term 1, and a primitive polynomial of degree m
                // always exists, so the search ends.
                for (prim_poly = (1U << m) | 1U; !build_gf(bch, prim_poly); prim_poly += 2U)
                {
                }
            }
            else if (!build_gf(bch, prim_poly))
            {
                free_bch(bch);
                throw new ArgumentOutOfRangeException("prim_poly");
            }

            #region The generator: the product of the minimal polynomials of alpha^1..alpha^2t

            int[] gen = new int[n + 1];
            bool[] isRoot = new bool[n];

            gen[0] = 1;
            for (i = 1; i <= 2 * t; ++i)
            {
                // Walks the coset j, 2j, 4j ... mod n and marks each member, so roots already
                // taken in are skipped; i = 2 lies in the coset of 1 and adds nothing.
                for (j = i; !isRoot[j]; j = 2 * j % n)
                {
                    isRoot[j] = true;
                    // Multiplies gen by (x + alpha^j): deg grows first, then each coefficient, top
                    // down, takes the one below plus itself times alpha^j.
                    for (k = ++deg; k > 0; --k)
                        gen[k] = gen[k - 1] ^ gf_mul(bch, gen[k], bch->a_pow_tab[j]);
                    gen[0] = gf_mul(bch, gen[0], bch->a_pow_tab[j]);
                }
            }
            // At least one data byte must fit beside the deg ECC bits in n bits; for m = 4, t = 7
            // the cosets give deg = 14, and 22 > 15 refuses t.
            if (deg + 8 > n)
            {
                free_bch(bch);
                throw new ArgumentOutOfRangeException("t");
            }

            #endregion

            // deg is at most m * t, so nwords words hold any remainder; m = 13, t = 4 gives deg =
            // 52, two words and seven ECC bytes.
            nwords = (m * t + 31) / 32;
            bch->ecc_bits = deg;
            bch->ecc_bytes = (deg + 7) / 8;
            bch->ecc_buf = (uint*)Module1.malloc((uint)(nwords * 4));
            bch->ecc_buf2 = (uint*)Module1.malloc((uint)(nwords * 4));
            bch->mod8_tab = (uint*)Module1.malloc((uint)(4 * 256 * nwords * 4));
            bch->syn = (int*)Module1.malloc((uint)(2 * t * 4));
            bch->elp = (int*)Module1.malloc((uint)((2 * t + 1) * 4));
            bch->elp_prev = (int*)Module1.malloc((uint)((2 * t + 1) * 4));
            bch->elp_tmp = (int*)Module1.malloc((uint)((2 * t + 1) * 4));

            #region mod8_tab: table b holds v(x) * x^(8b + ecc_bits) mod gen, left-aligned, for each byte v

            uint[] low = new uint[nwords];
            uint[] rem = new uint[nwords];

            // low is gen without its leading term, left-aligned with the coefficient of x^(deg-1)
            // in the top bit of word 0; that equals x^deg mod gen.
            for (k = 0; k < deg; ++k)
                if (gen[k] != 0)
                    low[(deg - 1 - k) / 32] |= 1U << (31 - (deg - 1 - k) % 32);
            low.CopyTo(rem, 0);
            for (i = 0; i < 32; ++i)
            {
                uint* tab = bch->mod8_tab + (i / 8) * 256 * nwords;
                uint top = rem[0] >> 31;

                for (w = 0; w < nwords; ++w)
                    tab[w] = 0U;
                // Entries whose highest set bit is i % 8 are built from the smaller entry without
                // that bit plus rem; for example, entry 3 is entry 1 XOR the remainder for bit 1.
                for (j = 1 << (i % 8); j < 2 << (i % 8); ++j)
                    for (w = 0; w < nwords; ++w)
                        tab[j * nwords + w] = tab[(j ^ (1 << (i % 8))) * nwords + w] ^ rem[w];
                // Multiplies rem by x: the multiword value shifts left one bit, and when a bit
                // fell off the top (top, read before the shift), low is XORed in to reduce it.
                for (w = 0; w < nwords; ++w)
                    rem[w] = ((rem[w] << 1) | (w + 1 < nwords ? rem[w + 1] >> 31 : 0U)) ^ (top != 0U ? low[w] : 0U);
            }

            #endregion

            return bch;
        }

        /* Returns the number of flipped bits and their places in errloc (bit b of data byte k is k * 8 + b;
           ECC byte j counts as byte len + j), 0 for none, or -1 when they cannot be mended. */
        private static unsafe int decode_bch(bch_control* bch, byte* data, uint len, byte* recv_ecc, uint* calc_ecc, uint* syn, uint* errloc)
        {
            int i, k, pos, L, shift, count, d, b, coef;
            int n = bch->n;
            int t2 = 2 * bch->t;
            int nbits;
            bool flipped = false;
            int* elp = bch->elp;
            int* prev = bch->elp_prev;
            int* tmp = bch->elp_tmp;

            // For m = 13, t = 4, 1100 data bytes give 8800 + 52 = 8852 bits, more than n = 8191.
            if ((long)len * 8 + bch->ecc_bits > n)
                return -1;
            nbits = (int)len * 8 + bch->ecc_bits;

            #region Syndromes of the remainder: the ECC of data XOR the received ECC

            encode_bch(bch, data, len, null);
            Module1.load_ecc(bch, bch->ecc_buf2, recv_ecc);
            Module1.memset(bch->syn, 0, (uint)(t2 * 4));
            // Bit i of the remainder, counted from the top of word 0, is the coefficient of
            // x^(ecc_bits - 1 - i); each set bit adds alpha^((k + 1) times that power) to syndrome
            // k.
            for (i = 0; i < bch->ecc_bits; ++i)
            {
                if ((((bch->ecc_buf[i / 32] ^ bch->ecc_buf2[i / 32]) >> (31 - i % 32)) & 1U) != 0U)
                {
                    flipped = true;
                    for (k = 0; k < t2; ++k)
                        bch->syn[k] ^= bch->a_pow_tab[(long)(k + 1) * (bch->ecc_bits - 1 - i) % n];
                }
            }
            if (!flipped)
                return 0;

            #endregion

            #region Berlekamp-Massey: the error locator

            Module1.memset(elp, 0, (uint)((t2 + 1) * 4));
            Module1.memset(prev, 0, (uint)((t2 + 1) * 4));
            // elp is the current locator, prev the one before the last length change, b the
            // discrepancy at that change, and shift the steps since.
            elp[0] = prev[0] = b = 1;
            L = 0;
            shift = 1;
            for (k = 0; k < t2; ++k)
            {
                d = bch->syn[k];
                for (i = 1; i <= L; ++i)
                    d ^= gf_mul(bch, elp[i], bch->syn[k - i]);
                if (d == 0)
                {
                    ++shift;
                    continue;
                }
                // coef = d / b in logs; adding coef x^shift prev to elp cancels the discrepancy d.
                coef = bch->a_pow_tab[(bch->a_log_tab[d] - bch->a_log_tab[b] + n) % n];
                Module1.memcpy(tmp, elp, (uint)((t2 + 1) * 4));
                for (i = 0; i + shift <= t2; ++i)
                    elp[i + shift] ^= gf_mul(bch, coef, prev[i]);
                if (2 * L <= k)
                {
                    b = d;
                    L = k + 1 - L;
                    Module1.memcpy(prev, tmp, (uint)((t2 + 1) * 4));
                    shift = 1;
                }
                else
                    ++shift;
            }
            if (L > bch->t)
                return -1;

            #endregion

            #region Its roots alpha^-pos over the codeword's bit positions (pos = 0 is the last ECC bit)

            for (i = 1; i <= L; ++i)
                tmp[i] = elp[i] != 0 ? bch->a_log_tab[elp[i]] : -1;
            count = 0;
            for (pos = 0; pos < nbits; ++pos)
            {
                int sum = 1;

                for (i = 1; i <= L; ++i)
                {
                    if (tmp[i] >= 0)
                    {
                        sum ^= bch->a_pow_tab[tmp[i]];
                        // Each step multiplies term i by alpha^-i, so the sum at pos is
                        // elp(alpha^-pos).
                        tmp[i] = (tmp[i] + n - i) % n;
                    }
                }
                if (sum == 0)
                    errloc[count++] = (uint)((nbits - 1 - pos) ^ 7);
            }

            #endregion

            // Fewer roots inside the codeword than the locator's degree means the flips cannot be
            // placed.
            return count == L ? L : -1;
        }

        #endregion
    }
}
