/*
 * Provides a fixed-strength BCH code, chosen at construction from bch_1bit to bch_4bit in Module1,
 * with a Decode that verifies and then repairs. Decode copies data and parity to unmanaged memory
 * and calls verify. Only on a mismatch does it call repair and verify again, and the caller's
 * arrays change only when that second check passes. Encode of a whole array forwards to the
 * length-taking overload.
 */
namespace ECC
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;

    public partial class BCH_Dhara
    {
        /// <summary>
        /// bit_correction picks the code. For example, 3 selects Module1.bch_3bit, and any value
        /// outside 1 to 4 throws.
        /// </summary>
        public BCH_Dhara(int bit_correction)
        {
            if (bit_correction == 1)
            {
                code = Module1.bch_1bit;
            }
            else
                if (bit_correction == 2)
            {
                code = Module1.bch_2bit;
            }
            else
                    if (bit_correction == 3)
            {
                code = Module1.bch_3bit;
            }
            else
                        if (bit_correction == 4)
            {
                code = Module1.bch_4bit;
            }
            else
                throw new Exception("Only 1 to 4 bit correction supported");
        }

        public byte[] Encode(byte[] data)
        {
            byte[] retVal = Encode(data, data.Length);

            return retVal;
        }

        /// <summary>
        /// No length checks are made here. len and ecc_len must not exceed their arrays, or
        /// Marshal.Copy throws.
        /// </summary>
        public unsafe CompareResult Decode(byte[] data, int len, byte[] ecc, int ecc_len)
        {
            byte* _ecc = null, _data = null;
            CompareResult retVal = CompareResult.Unknown;
            try
            {
                _ecc = (byte*)Module1.malloc((uint)ecc_len);
                _data = (byte*)Module1.malloc((uint)len);

                IntPtr dstPtr;

                dstPtr = new IntPtr(_data);
                Marshal.Copy(data, 0, dstPtr, len);

                IntPtr dstPointer;

                dstPointer = new IntPtr(_ecc);
                Marshal.Copy(ecc, 0, dstPointer, ecc_len);

                // A zero result from verify counts as a match.
                if (verify(_data, (uint)len, _ecc) == 0)
                {
                    retVal = CompareResult.NoError;
                }
                else
                {
                    // repair changes only the unmanaged copies, so a failed repair leaves the
                    // caller's arrays untouched and yields Uncorractable.
                    repair(_data, (uint)len, _ecc);

                    if (verify(_data, (uint)len, _ecc) == 0)
                    {
                        IntPtr srcPtr;

                        retVal = CompareResult.Correctable;

                        srcPtr = new IntPtr(_ecc);
                        Marshal.Copy(srcPtr, ecc, 0, ecc_len);

                        srcPtr = new IntPtr(_data);
                        Marshal.Copy(srcPtr, data, 0, len);
                    }
                    else
                    {
                        retVal = CompareResult.Uncorractable;
                    }
                }
            }
            finally
            {
                // Runs on every path, including when a copy throws.
                Module1.free(_ecc);
                Module1.free(_data);
            }
            return retVal;
        }

        public CompareResult Decode(byte[] data, byte[] ecc)
        {
            CompareResult retVal;

            retVal = Decode(data, data.Length, ecc, ecc.Length);

            return retVal;
        }
    }
}
