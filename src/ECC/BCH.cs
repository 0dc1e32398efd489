/*
 * Wraps a BCH error-correcting code kept in unmanaged memory, so managed byte arrays can be
 * encoded to parity bytes and checked against them. The constructor gets a control block from
 * init_bch. Encode copies the data to an unmanaged buffer and runs encode_bch. Decode passes data
 * and parity to decode_bch, then flips each reported bit in whichever array it falls in. The
 * control block pointer is the only state; Dispose or the finalizer frees it through free_bch, and
 * the object must not be used after Dispose.
 */
namespace ECC
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Security;

    public partial class BCH : IDisposable
    {
        /// <summary>
        /// Control block holding m, t, ecc_bytes, and the lookup tables and scratch buffers that
        /// encoding and decoding share.
        /// </summary>
        private unsafe bch_control* bch;

        #region Private methods

        /// <summary>
        /// Frees every table and work buffer before the block itself, because those pointers are
        /// stored inside it. A null block is ignored.
        /// </summary>
        private static unsafe void free_bch(bch_control* bch)
        {
            if (bch != null)
            {
                Module1.free(bch->a_pow_tab);
                Module1.free(bch->a_log_tab);
                Module1.free(bch->mod8_tab);
                Module1.free(bch->ecc_buf);
                Module1.free(bch->ecc_buf2);
                Module1.free(bch->syn);
                Module1.free(bch->elp);
                Module1.free(bch->elp_prev);
                Module1.free(bch->elp_tmp);

                Module1.free(bch);
            }
        }

        /// <summary>
        /// Computes parity with a table-driven remainder that takes 32 bits of data per step. A
        /// non-null ecc seeds the remainder with its existing contents, so parity can be extended
        /// across several calls. A null ecc starts from zero and leaves the result in
        /// bch-&gt;ecc_buf. Leading unaligned bytes and the 0 to 3 trailing bytes go through
        /// encode_bch_bytes.
        /// </summary>
        private static unsafe void encode_bch(bch_control* bch, byte* data, uint len, byte* ecc)
        {
            uint l;
            uint j;

            // words is one less than the number of 32-bit words needed for m*t parity bits. For
            // example, m=13 and t=4 give 52 bits, (52+31)/32 = 2 words, so words = 1 and each
            // remainder buffer holds words+1 = 2 words.
            uint words = (uint)(bch->m * bch->t + 32 - 1) / 32U - 1U;
            uint* _ecc = (uint*)Module1.malloc((uint)((words + 1) * 4));
            uint m, m0;
            uint* p;
            uint pad;
            uint* tab0, tab1, tab2, tab3;
            uint* base1, base2, base3;
            uint* mod8_tab = bch->mod8_tab;
            // mod8_tab holds four tables in a row, one per byte lane of a 32-bit word. Each has
            // 256 rows of words+1 words; base1 to base3 point at the second to fourth tables.
            base1 = mod8_tab + (words + 1) * 256;
            base2 = base1 + (words + 1) * 256;
            base3 = base2 + (words + 1) * 256;
            if (ecc != null)
            {
                Module1.load_ecc(bch, bch->ecc_buf, ecc);
            }
            else
            {
                Module1.memset(bch->ecc_buf, 0, (uint)((words + 1) * 4));
            }
            // pad is how far the data pointer sits past a 4-byte boundary. For example, an address
            // whose low bits are 10 gives pad 2, so 2 bytes (fewer if len is smaller) are encoded
            // one at a time and the word loop then reads aligned words.
            pad = (uint)((ulong)data & 3UL);
            if (pad != 0U)
            {
                uint l2;
                if (len < 4 - pad)
                {
                    l2 = len;
                }
                else
                {
                    l2 = 4 - pad;
                }
                l = l2;
                Module1.encode_bch_bytes(bch, data, l, bch->ecc_buf);
                data = data + l;
                len = len - l;
            }
            // After this split, l counts whole 32-bit words, and data and len describe the 0 to 3
            // leftover bytes. For example, len 11 with pad 0 gives l = 2 and len = 3.
            p = (uint*)data;
            l = len / 4;
            data = data + l * 4;
            len = len - l * 4;
            // The word loop works on a private copy of the remainder, seeded here from
            // bch->ecc_buf.
            if (_ecc != null)
            {
                Module1.memcpy(_ecc, bch->ecc_buf, (uint)((words + 1) * 4));
            }
            while (true)
            {
                if (l-- != 0U)
                {
                    int ecc_value = (int)_ecc[0];
                    int p_value = (int)p[0];
                    p = p + 1;
                    // Each data word is passed through cpu_to_be32 before it is combined with the
                    // leading remainder word.
                    m = Module1.cpu_to_be32((uint)p_value);
                    m0 = (uint)ecc_value ^ m;
                    // Each byte of the combined word selects one row in its lane's table. XORing
                    // the four rows gives the remainder's change for all 32 bits at once.
                    tab0 = mod8_tab + (words + 1) * (m0 & 0xFF);
                    tab1 = base1 + (words + 1) * ((m0 >> 8) & 0xFF);
                    tab2 = base2 + (words + 1) * ((m0 >> 16) & 0xFF);
                    tab3 = base3 + (words + 1) * ((m0 >> 24) & 0xFF);
                    // The remainder shifts down one word, each word taking its successor's value
                    // mixed with the four rows. The last word receives only the rows.
                    for (j = 0U; j < words; ++j)
                        _ecc[j] = _ecc[j + 1] ^ tab0[j] ^ tab1[j] ^ tab2[j] ^ tab3[j];
                    _ecc[words] = tab0[words] ^ tab1[words] ^ tab2[words] ^ tab3[words];
                }
                else
                    break;
            }
            // The remainder must be back in bch->ecc_buf before the trailing bytes are encoded,
            // because encode_bch_bytes continues from there.
            Module1.memcpy(bch->ecc_buf, _ecc, (uint)((words + 1) * 4));
            if (len != 0U)
            {
                Module1.encode_bch_bytes(bch, data, len, bch->ecc_buf);
            }
            // store_ecc writes the finished remainder into the caller's buffer only when one was
            // given.
            if (ecc != null)
            {
                Module1.store_ecc(bch, ecc, bch->ecc_buf);
            }
            Module1.free(_ecc);
        }

        #endregion

        #region Public constructors

        public BCH(int m, int t) : this(m, t, 0U)
        {
        }

        /// <summary>
        /// Builds the control block for m and t. Its ecc_bytes sets the parity length that Encode
        /// returns and the minimum that Decode accepts.
        /// </summary>
        public unsafe BCH(int m, int t, uint prim_poly)
        {
            bch = init_bch(m, t, prim_poly);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Copies the first len bytes of data to unmanaged memory, encodes them, and returns a new
        /// array of ecc_bytes parity bytes. len must not exceed data.Length. The unmanaged buffers
        /// are freed in the finally block even if a copy throws.
        /// </summary>
        public unsafe byte[] Encode(byte[] data, int len)
        {
            byte* _ecc;
            int nBytes;
            byte* _buffer;
            byte[] ecc = null;
            byte[] retVal;
            IntPtr srcPointer, dstPointer;

            nBytes = bch->ecc_bytes;
            ecc = new byte[nBytes];

            // Zeroed parity makes encode_bch start a new remainder instead of continuing an
            // earlier one.
            _ecc = (byte*)Module1.malloc((uint)nBytes);
            if (_ecc != null)
                Module1.memset(_ecc, 0, (uint)nBytes);

            _buffer = (byte*)Module1.malloc((uint)len);
            try
            {
                dstPointer = new IntPtr(_buffer);
                Marshal.Copy(data, 0, dstPointer, len);

                encode_bch(bch, _buffer, (uint)len, _ecc);

                srcPointer = new IntPtr(_ecc);
                Marshal.Copy(srcPointer, ecc, 0, nBytes);
            }
            finally
            {
                Module1.free(_ecc);
                Module1.free(_buffer);
            }

            retVal = ecc;
            return retVal;
        }

        /// <summary>
        /// Encodes the whole array.
        /// </summary>
        public virtual byte[] Encode(byte[] data)
        {
            byte[] retVal;

            retVal = Encode(data, data.Length);
            return retVal;
        }

        /// <summary>
        /// Checks data against its parity, corrects in place what decode_bch reports, and
        /// classifies the result. Bit positions below len*8 fall in data, and later ones fall in
        /// ecc; flips in both give BothErrors. Both arrays are written back only when at least one
        /// error was reported.
        /// </summary>
        public unsafe CompareResult Decode(byte[] data, int len, byte[] ecc, int ecc_len)
        {
            CompareResult retVal = CompareResult.Unknown;
            byte* _ecc, _data;
            unsafe
            {
                int i, nBytes;

                if (data == null || len < 0 || len > data.Length)
                    throw new ArgumentOutOfRangeException("len");
                // ecc_len must be at least the code's ecc_bytes and must fit in the array.
                if (ecc == null || ecc_len < bch->ecc_bytes || ecc_len > ecc.Length)
                    throw new ArgumentOutOfRangeException("ecc_len");

                // One slot per reported error location, t slots in all.
                uint* _errloc = (uint*)Module1.malloc((uint)(bch->t * 4));
                Module1.memset(_errloc, 0, (uint)(bch->t * 4));

                _ecc = (byte*)Module1.malloc((uint)ecc_len);
                _data = (byte*)Module1.malloc((uint)len);

                IntPtr dstPointer;

                dstPointer = new IntPtr(_data);
                Marshal.Copy(data, 0, dstPointer, len);

                IntPtr srcPointer;

                srcPointer = new IntPtr(_ecc);
                Marshal.Copy(ecc, 0, srcPointer, ecc_len);

                #region Do the actual decoding magic

                // A positive result is the number of bit positions written to _errloc. Zero means
                // the parity matched, and any other value is reported as Uncorractable.
                nBytes = decode_bch(bch, _data, (uint)len, _ecc, null, null, _errloc);

                if (nBytes > 0)
                {
                    for (i = 0; i < nBytes; ++i)
                    {
                        int bitOffset;
                        int bitPos;
                        byte bitMask;

                        /* Calculate BYTE and BIT OFFSETS */
                        bitOffset = (int)(_errloc[i] / 8);
                        // Positions count bits across data followed by parity. For example,
                        // position 21 is byte 2, bit 5, mask 0x20.
                        bitPos = (int)(_errloc[i] % 8);

                        /* Calculate the bit mask */
                        bitMask = (byte)(1 << bitPos);

                        /* detected bit flips in data or ecc */
                        if (bitOffset < len)
                        {
                            _data[bitOffset] ^= bitMask;

                            // If a parity error was seen earlier, the result escalates to
                            // BothErrors rather than being overwritten.
                            if (retVal == CompareResult.EccError || retVal == CompareResult.BothErrors)
                            {
                                retVal = CompareResult.BothErrors;
                            }
                            else
                            {
                                retVal = CompareResult.Correctable;
                            }
                        }
                        else if (bitOffset - len < ecc_len)
                        {
                            // The parity index is taken relative to the end of the data. Positions
                            // beyond ecc_len bytes are skipped and leave the result unchanged.
                            _ecc[bitOffset - len] ^= bitMask;
                            if (retVal == CompareResult.Correctable || retVal == CompareResult.BothErrors)
                            {
                                retVal = CompareResult.BothErrors;
                            }
                            else
                            {
                                retVal = CompareResult.EccError;
                            }
                        }
                    }
                    // Both arrays are copied back here, even if every reported position was
                    // skipped.
                    srcPointer = new IntPtr(_ecc);
                    Marshal.Copy(srcPointer, ecc, 0, ecc_len);

                    dstPointer = new IntPtr(_data);
                    Marshal.Copy(dstPointer, data, 0, len);
                }
                else
                if (nBytes == 0)
                    retVal = CompareResult.NoError;
                else
                    retVal = CompareResult.Uncorractable;

                #endregion

                Module1.free(_errloc);
                Module1.free(_ecc);
                Module1.free(_data);

                return retVal;
            }
        }

        /// <summary>
        /// Uses the full length of both arrays.
        /// </summary>
        public virtual CompareResult Decode(byte[] data, byte[] ecc)
        {
            CompareResult retVal;

            retVal = Decode(data, data.Length, ecc, ecc.Length);
            return retVal;
        }

        #endregion

        #region Private dispose and finalize methods

        /// <summary>
        /// The dispose and finalizer paths both free the block once and null the field, so a
        /// repeated call does nothing.
        /// </summary>
        unsafe void priv_Dispose()
        {
            if (bch != null)
            {
                free_bch(bch);
                bch = null;
            }
        }

        unsafe void priv_Finalize()
        {
            if (bch != null)
            {
                free_bch(bch);
                bch = null;
            }
        }

        /// <summary>
        /// Finalizer path for instances that were never disposed.
        /// </summary>
        ~BCH()
        {
            Dispose(false);
        }

        /// <summary>
        /// A_0 is true when called from Dispose and false when called from the finalizer. Both
        /// paths release the unmanaged block.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                priv_Dispose();
            }
            else
                priv_Finalize();
            return;
        }

        /// <summary>
        /// Frees the block now and suppresses the finalizer, since nothing is left for it to
        /// release.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            return;
        }

        #endregion
    }
}
