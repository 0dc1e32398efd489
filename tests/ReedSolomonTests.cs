/* Tests of the Reed-Solomon codec through its public API: the parity makes codewords, Decode sorts and mends errors, bad lengths are refused. */
namespace ECC.Tests
{
    using System;
    using System.Linq;
    using Xunit;

    public class ReedSolomonTests
    {
        /* a * b in GF(2^m) modulo poly, by shift and add. */
        static int Mul(int a, int b, int poly, int m)
        {
            int r = 0;

            // Each set bit of b adds the current a, which doubles (reduced by poly) every step;
            // for example, Mul(3, 3) = 3 XOR 6 = 5 when m is 3 or more.
            for (; b != 0; b >>= 1)
            {
                if ((b & 1) != 0)
                    r ^= a;
                a <<= 1;
                if (a >> m != 0)
                    a ^= poly;
            }
            return r;
        }

        /* Checks the codeword of random data against the roots, then Decode on each kind of error, over int symbols. */
        static void Check(int m, int poly, int fcr, int prim, int nroots, int len, Func<int[], int[]> encode, Func<int[], int[], CompareResult> decode)
        {
            // Seeded by len, so each row gets its own repeatable data, positions and error values.
            var rng = new Random(len);
            int nn = (1 << m) - 1;
            int[] data = Enumerable.Range(0, len).Select(_ => rng.Next(nn + 1)).ToArray();
            int[] ecc = encode(data);
            int[] word = data.Concat(ecc).ToArray();

            Assert.Equal(nroots, ecc.Length);
            for (int i = 0; i < nroots; i++)
            {
                int x = 1, s = 0;

                // x = alpha^((fcr + i) prim mod nn), built by multiplying 1 by alpha = 2 that many
                // times.
                for (int k = (fcr + i) * prim % nn; k > 0; k--)
                    x = Mul(x, 2, poly, m);
                // Horner's rule over data and then parity, first symbol at the highest power, must
                // give zero at every root.
                foreach (int c in word)
                    s = Mul(s, x, poly, m) ^ c;
                Assert.Equal(0, s);
            }

            // (data errors, parity errors, verdict): with nroots = 16, 8 errors in the data, 8 in
            // the parity, or 1 plus 7 are mended, and 9 are refused.
            var cases = new[]
            {
                (0, 0, CompareResult.NoError),
                (nroots / 2, 0, CompareResult.Correctable),
                (0, nroots / 2, CompareResult.EccError),
                (1, nroots / 2 - 1, CompareResult.BothErrors),
                (nroots / 2 + 1, 0, CompareResult.Uncorractable),
            };
            foreach (var (inData, inParity, expected) in cases)
            {
                int[] bad = (int[])word.Clone();
                // Shuffling and then taking picks distinct positions, and XOR with a value from 1
                // to nn always changes the chosen symbol.
                var where = Enumerable.Range(0, len).OrderBy(_ => rng.Next()).Take(inData)
                    .Concat(Enumerable.Range(len, nroots).OrderBy(_ => rng.Next()).Take(inParity));

                foreach (int pos in where)
                    bad[pos] ^= rng.Next(1, nn + 1);
                int[] got = bad.Take(len).ToArray();

                Assert.Equal(expected, decode(got, bad.Skip(len).ToArray()));
                // Decode mends got in place; on a refusal the data must be left as received.
                Assert.Equal(expected == CompareResult.Uncorractable ? bad.Take(len) : data, got);
            }
        }

        /// <summary>
        /// In the second row, 223 data symbols plus 32 roots fill all 255 symbols of the field.
        /// </summary>
        [Theory]
        [InlineData(8, 0x11d, 0, 1, 16, 200)]
        [InlineData(8, 0x187, 112, 11, 32, 223)]
        public void ByteCodewordsAreMadeAndMended(int m, int poly, int fcr, int prim, int nroots, int len)
        {
            using (var rs = new ReedSolomon(m, poly, fcr, prim, nroots))
                Check(m, poly, fcr, prim, nroots, len,
                    data =>
                    {
                        byte[] ecc = rs.Encode(data.Select(v => (byte)v).ToArray());

                        // The test reads byte Encode's parity as two bytes per symbol, low byte
                        // first, joins them into ints here and splits them again for Decode.
                        return Enumerable.Range(0, ecc.Length / 2).Select(j => ecc[2 * j] | ecc[2 * j + 1] << 8).ToArray();
                    },
                    (data, ecc) =>
                    {
                        byte[] bytes = data.Select(v => (byte)v).ToArray();
                        CompareResult result = rs.Decode(bytes, ecc.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) }).ToArray());

                        // Copies the mended bytes back into the int array, since Check reads its
                        // result from there.
                        Array.Copy(bytes.Select(v => (int)v).ToArray(), data, data.Length);
                        return result;
                    });
        }

        [Theory]
        [InlineData(10, 0x409, 1, 1, 6, 100)]
        [InlineData(12, 0x1053, 5, 11, 10, 300)]
        public void IntCodewordsAreMadeAndMended(int m, int poly, int fcr, int prim, int nroots, int len)
        {
            using (var rs = new ReedSolomon(m, poly, fcr, prim, nroots))
                Check(m, poly, fcr, prim, nroots, len, rs.Encode, rs.Decode);
        }

        [Fact]
        public void TooLongDataAndTooShortParityAreRefused()
        {
            using (var rs = new ReedSolomon(8, 0x11d, 0, 1, 16))
            {
                // 239 + 16 = 255 = nn fits, with two parity bytes per root; one more data byte
                // does not.
                Assert.Equal(32, rs.Encode(new byte[239]).Length);
                Assert.Throws<ArgumentOutOfRangeException>(() => rs.Encode(new byte[240]));
                Assert.Throws<ArgumentOutOfRangeException>(() => rs.Encode(new int[240]));
                // Parity shorter than nroots: 31 bytes instead of 32, and 15 ints instead of 16.
                Assert.Throws<ArgumentOutOfRangeException>(() => rs.Decode(new byte[10], new byte[31]));
                Assert.Throws<ArgumentOutOfRangeException>(() => rs.Decode(new int[10], new int[15]));
            }
        }
    }
}
