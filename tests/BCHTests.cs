/*
 * Checks BCH against an independent evaluation of the codeword. Evaluate rebuilds the field from
 * prim_poly and requires alpha^1..alpha^2t to be roots of data followed by ECC. Flip and
 * AssertMends corrupt copies in the same bit order and require Decode to restore both arrays and
 * name the side the flips were on. The facts then cover t + 1 flips, an overlong codeword and
 * arguments that no code fits.
 */
namespace ECC.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Xunit;

    public class BCHTests
    {
        /* The bytes of data then ECC, read as bits (most significant first), as a polynomial at alpha^j over
           GF(2^m) from prim_poly; the ECC's zero padding only multiplies it by a power of x. */
        internal static int Evaluate(int m, int prim_poly, int j, byte[] data, byte[] ecc)
        {
            int n = (1 << m) - 1;
            int[] pow = new int[n], log = new int[n + 1];

            // Uses the same shift-and-reduce walk as build_gf: pow[i] = alpha^i, and log is its
            // inverse.
            for (int i = 0, x = 1; i < n; ++i, x = (x << 1) ^ ((x >> (m - 1)) != 0 ? prim_poly : 0))
            {
                pow[i] = x;
                log[x] = i;
            }

            int v = 0;
            foreach (byte b in data.Concat(ecc))
                for (int bit = 7; bit >= 0; --bit)
                    v = (v == 0 ? 0 : pow[(log[v] + j) % n]) ^ ((b >> bit) & 1);
            return v;
        }

        internal static void Flip(byte[] data, byte[] ecc, int bit)
        {
            // Bit 0 is the top bit of data byte 0, and bits past the data run into the ECC, so bit
            // 8 * length is the top bit of ecc[0].
            if (bit < data.Length * 8)
                data[bit / 8] ^= (byte)(0x80 >> (bit % 8));
            else
                ecc[bit / 8 - data.Length] ^= (byte)(0x80 >> (bit % 8));
        }

        /* Flips the bits, decodes, and checks the verdict and that data and ECC are restored. */
        internal static void AssertMends(Func<byte[], byte[], CompareResult> decode, byte[] data, byte[] ecc, IEnumerable<int> bits, CompareResult verdict)
        {
            byte[] badData = (byte[])data.Clone(), badEcc = (byte[])ecc.Clone();
            foreach (int bit in bits)
                Flip(badData, badEcc, bit);

            Assert.Equal(verdict, decode(badData, badEcc));
            Assert.Equal(data, badData);
            Assert.Equal(ecc, badEcc);
        }

        [Theory]
        [InlineData(13, 4, 0x201b, 512, 52, 7)]
        [InlineData(8, 2, 0, 20, 16, 2)]
        [InlineData(13, 8, 0, 256, 104, 13)]
        public void EncodesCodewordsAndMendsUpToTBitsAnywhere(int m, int t, int prim_poly, int length, int eccBits, int eccBytes)
        {
            // Seeded, so the data and flip positions repeat on every run.
            Random random = new Random(m * 100 + t);
            byte[] data = new byte[length];
            random.NextBytes(data);

            using (BCH bch = new BCH(m, t, (uint)prim_poly))
            {
                CodeCorrection code = bch;
                byte[] ecc = code.Encode(data);
                /* the ECC of the first len bytes, with a tail that is not a whole 32-bit word */
                byte[] head = data.Take(length - 3).ToArray(), headEcc = bch.Encode(data, length - 3);
                // With prim_poly 0, the test expects the default search to pick these fields for m
                // = 8 and m = 13.
                int field = prim_poly == 0 ? (m == 8 ? 0x11d : 0x201b) : prim_poly;

                Assert.Equal(eccBytes, ecc.Length);
                for (int j = 1; j <= 2 * t; ++j)
                {
                    Assert.Equal(0, Evaluate(m, field, j, data, ecc));
                    Assert.Equal(0, Evaluate(m, field, j, head, headEcc));
                }
                Assert.Equal(CompareResult.NoError, code.Decode(data, ecc));

                /* t bits in the data, then in the ECC, then on both sides */
                int dataBits = length * 8;
                // Distinct may drop repeats, leaving fewer than t flips, which is still within
                // reach; the third set alternates sides, so with t >= 2 it touches both.
                int[][] flips =
                {
                    Enumerable.Range(0, t).Select(i => random.Next(dataBits)).Distinct().ToArray(),
                    Enumerable.Range(0, t).Select(i => dataBits + random.Next(eccBits)).Distinct().ToArray(),
                    Enumerable.Range(0, t).Select(i => i % 2 == 0 ? random.Next(dataBits) : dataBits + random.Next(eccBits)).Distinct().ToArray(),
                };
                CompareResult[] verdicts = { CompareResult.Correctable, CompareResult.EccError, CompareResult.BothErrors };
                for (int k = 0; k < flips.Length; ++k)
                    AssertMends(code.Decode, data, ecc, flips[k], verdicts[k]);
            }
        }

        [Fact]
        public void RefusesTPlusOneErrors()
        {
            byte[] data = new byte[512];
            new Random(7).NextBytes(data);
            using (BCH bch = new BCH(13, 4, 0x201b))
            {
                byte[] ecc = bch.Encode(data);
                byte[] badData = (byte[])data.Clone();
                // Five flips, one more than t = 4.
                foreach (int bit in new[] { 5, 900, 1777, 2500, 4000 })
                    Flip(badData, ecc, bit);

                Assert.Equal(CompareResult.Uncorractable, bch.Decode(badData, ecc));
                // 1100 bytes make 8800 + 52 bits, more than one codeword of n = 8191 holds.
                Assert.Equal(CompareResult.Uncorractable, bch.Decode(new byte[1100], new byte[7]));
            }
        }

        [Fact]
        public void RefusesArgumentsNoCodeFits()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => new BCH(1, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new BCH(13, 0));
            // A prim_poly that build_gf rejects.
            Assert.Throws<ArgumentOutOfRangeException>(() => new BCH(8, 2, 0x11b));
            // t = 7 passes the range check for m = 4, but its generator has degree 14 and leaves
            // no room for a data byte.
            Assert.Throws<ArgumentOutOfRangeException>(() => new BCH(4, 7));
            using (BCH bch = new BCH(8, 2))
            {
                // A length beyond the array, then ECC shorter than the two bytes this code needs.
                Assert.Throws<ArgumentOutOfRangeException>(() => bch.Decode(new byte[4], 5, new byte[2], 2));
                Assert.Throws<ArgumentOutOfRangeException>(() => bch.Decode(new byte[4], 4, new byte[1], 1));
            }
        }
    }
}
