/*
 * Checks that BCH_Dhara with 1 to 4 bits makes the same ECC as BCH(13, bits, 0x201b), mends up to
 * that many flips, refuses more, and cannot be built with 5.
 */
namespace ECC.Tests
{
    using System;
    using System.Linq;
    using Xunit;

    public class BCH_DharaTests
    {
        [Fact]
        public void EncodesAsBCH13AndMendsUpToItsBits()
        {
            Random random = new Random(13);
            byte[] data = new byte[512];
            random.NextBytes(data);
            /* all four first: each must keep its own code */
            BCH_Dhara[] dharas = Enumerable.Range(1, 4).Select(bits => new BCH_Dhara(bits)).ToArray();

            for (int bits = 1; bits <= 4; ++bits)
            {
                BCH_Dhara dhara = dharas[bits - 1];
                byte[] ecc = dhara.Encode(data);

                // 13 * bits ECC bits rounded up to bytes: 13, 26, 39 and 52 bits give 2, 4, 5 and
                // 7.
                Assert.Equal(new[] { 2, 4, 5, 7 }[bits - 1], ecc.Length);
                using (BCH bch = new BCH(13, bits, 0x201b))
                    Assert.Equal(bch.Encode(data), ecc);
                Assert.Equal(CompareResult.NoError, dhara.Decode(data, ecc));

                /* the last ECC bit and bits - 1 data bits */
                int[] flips = new[] { data.Length * 8 + 13 * bits - 1 }.Concat(Enumerable.Range(1, bits - 1).Select(k => random.Next(data.Length * 8))).ToArray();
                // The first flip, data.Length * 8 + 13 * bits - 1, is the last ECC bit before the
                // padding.
                BCHTests.AssertMends(dhara.Decode, data, ecc, flips, CompareResult.Correctable);
            }
        }

        [Fact]
        public void RefusesWhatItCannotMend()
        {
            byte[] data = new byte[512];
            new Random(5).NextBytes(data);
            BCH_Dhara dhara = new BCH_Dhara(4);
            byte[] ecc = dhara.Encode(data);
            foreach (int bit in new[] { 3, 700, 1500, 3000, 4095 })
                BCHTests.Flip(data, ecc, bit);

            Assert.Equal(CompareResult.Uncorractable, dhara.Decode(data, ecc));
            // Assert.Throws wants exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => new BCH_Dhara(5));
        }
    }
}
