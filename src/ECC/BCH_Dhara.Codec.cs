namespace ECC
{
    using System;
    using System.Runtime.InteropServices;

    /* The other half of BCH_Dhara: the encoder of the code this instance chose, its check and its repair. */
    public partial class BCH_Dhara
    {
        #region Private fields

        private bch_def code;

        #endregion

        #region Private methods

        /* The remainder of the data bits (the most significant bit of each byte first) times x^degree by the
           generator, stored most significant bit first, zero-padded at the end. */
        private unsafe void encode(byte* data, uint len, byte* ecc)
        {
            ulong mask = (1UL << code.degree) - 1UL;
            ulong rem = 0UL;

            for (uint i = 0; i < len; ++i)
            {
                for (int bit = 7; bit >= 0; --bit)
                {
                    ulong feedback = ((rem >> (code.degree - 1)) ^ (ulong)(data[i] >> bit)) & 1UL;

                    rem = ((rem << 1) & mask) ^ (feedback != 0UL ? code.generator & mask : 0UL);
                }
            }
            rem <<= code.ecc_bytes * 8 - code.degree;
            for (int i = 0; i < code.ecc_bytes; ++i)
                ecc[i] = (byte)(rem >> (8 * (code.ecc_bytes - 1 - i)));
        }

        /* 0 when ecc is the ECC of data, non-zero otherwise. */
        private unsafe int verify(byte* data, uint len, byte* ecc)
        {
            byte* calc = stackalloc byte[8];
            int retVal = 0;

            encode(data, len, calc);
            for (int i = 0; i < code.ecc_bytes; ++i)
                retVal |= calc[i] ^ ecc[i];
            return retVal;
        }

        /* Mends up to t flipped bits in data and ECC through BCH(13, t, 0x201b), the same code with the
           same layout; with more errors both stay as they are. */
        private unsafe void repair(byte* data, uint len, byte* ecc)
        {
            byte[] _data = new byte[len];
            byte[] _ecc = new byte[code.ecc_bytes];

            Marshal.Copy(new IntPtr(data), _data, 0, (int)len);
            Marshal.Copy(new IntPtr(ecc), _ecc, 0, _ecc.Length);
            using (BCH bch = new BCH(13, code.degree / 13, 0x201bU))
            {
                bch.Decode(_data, _ecc);
            }
            Marshal.Copy(_data, 0, new IntPtr(data), (int)len);
            Marshal.Copy(_ecc, 0, new IntPtr(ecc), _ecc.Length);
        }

        #endregion

        #region Public methods

        public unsafe byte[] Encode(byte[] data, int len)
        {
            byte[] retVal = new byte[code.ecc_bytes];
            byte* _data = (byte*)Module1.malloc((uint)len);
            byte* _ecc = (byte*)Module1.malloc((uint)retVal.Length);

            try
            {
                Marshal.Copy(data, 0, new IntPtr(_data), len);
                encode(_data, (uint)len, _ecc);
                Marshal.Copy(new IntPtr(_ecc), retVal, 0, retVal.Length);
            }
            finally
            {
                Module1.free(_ecc);
                Module1.free(_data);
            }
            return retVal;
        }

        #endregion
    }
}
