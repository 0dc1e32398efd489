namespace ECC.Tests
{
    using System;
    using Xunit;

    /* One class: Module1.dv is one global, so these tests must not run in parallel. */
    public class BCH_DharaTests
    {
        [Fact]
        public void EncodesAsBCH13AndMendsUpToItsBits()
        {
            Random random = new Random(13);
            byte[] data = new byte[512];
            random.NextBytes(data);

            for (int bits = 1; bits <= 4; ++bits)
            {
                BCH_Dhara dhara = new BCH_Dhara(bits);
                byte[] ecc = dhara.Encode(data);

                Assert.Equal(new[] { 2, 4, 5, 7 }[bits - 1], ecc.Length);
                using (BCH bch = new BCH(13, bits, 0x201b))
                    Assert.Equal(bch.Encode(data), ecc);
                Assert.Equal(CompareResult.NoError, dhara.Decode(data, ecc));

                byte[] badData = (byte[])data.Clone(), badEcc = (byte[])ecc.Clone();
                BCHTests.Flip(badData, badEcc, data.Length * 8 + 13 * bits - 1);
                for (int k = 1; k < bits; ++k)
                    BCHTests.Flip(badData, badEcc, random.Next(data.Length * 8));

                Assert.Equal(CompareResult.Correctable, dhara.Decode(badData, badEcc));
                Assert.Equal(data, badData);
                Assert.Equal(ecc, badEcc);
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
                data[bit / 8] ^= (byte)(1 << (bit % 8));

            Assert.Equal(CompareResult.Uncorractable, dhara.Decode(data, ecc));
            Assert.Throws<Exception>(() => new BCH_Dhara(5));
        }
    }
}
