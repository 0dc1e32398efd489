/*
 * Wraps a Reed-Solomon codec over 8-bit or 16-bit symbols whose tables live in unmanaged memory.
 * The constructor builds an rs_control through init_rs_internal. The Encode overloads copy symbols
 * to unmanaged buffers and run a shift register that yields nroots parity symbols. The Decode
 * overloads pass data and parity to decode_rs8 or decode_rs16, XOR the returned error values into
 * the reported data positions, and classify the result. Disposal lowers the control block's users
 * count and frees its tables when the count reaches zero.
 */
namespace ECC
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Security;

    public partial class ReedSolomon : IDisposable
    {
        /// <summary>
        /// Control block holding nn, nroots, the alpha_to and index_of tables, genpoly and a users
        /// count that the coders and free_rs read.
        /// </summary>
        private unsafe rs_control* rs;

        #region Private methods

        /// <summary>
        /// Drops one user. Only the last user frees the tables and the block, so a block that other
        /// holders still use survives.
        /// </summary>
        private static unsafe void free_rs(rs_control* rs)
        {
            rs->users = rs->users - 1;
            if (rs->users == 0)
            {
                Module1.free(rs->alpha_to);
                Module1.free(rs->index_of);
                Module1.free(rs->genpoly);
                Module1.free(rs);
            }
        }

        /// <summary>
        /// Passes null as init_rs_internal's third argument and passes the other parameters through
        /// unchanged.
        /// </summary>
        private static unsafe rs_control* init_rs(int symsize, int gfpoly, int fcr, int prim, int nroots)
        {
            rs_control* rs;

            rs = init_rs_internal(symsize, gfpoly, null, fcr, prim, nroots);

            return rs;
        }

        /// <summary>
        /// Runs a feedback shift register over len 8-bit symbols, building parity in par, which
        /// must hold nroots entries. Existing contents of par are continued, so a new code needs
        /// par zeroed. invmsk is XORed into each symbol before it enters the register.
        /// </summary>
        private static unsafe int encode_rs8(rs_control* rs, byte* data, int len, ushort* par, ushort invmsk)
        {
            int j;
            int i;
            ushort* alpha_to;
            ushort* index_of;
            ushort* genpoly;
            int nroots;
            int pad;
            int nn;
            ushort mask;
            ushort msk;
            ushort bb;

            nn = rs->nn;
            nroots = rs->nroots;
            alpha_to = rs->alpha_to;
            index_of = rs->index_of;
            genpoly = rs->genpoly;
            // mask is nn itself, so with nn 255 each symbol keeps its low 8 bits.
            mask = (ushort)rs->nn;
            // pad is how many symbols the message falls short of a full codeword. For example, nn
            // 255 and nroots 32 allow len up to 223, while len 224 gives pad -1 and throws.
            pad = nn - nroots - len;

            if (pad < 0 || pad >= nn)
                throw new ArgumentOutOfRangeException(string.Format("Invalid data length, must be in [0..??] range", nroots));

            for (i = 0; i < len; i++, data++)
            {
                msk = (ushort)((data[0] ^ invmsk) & mask);
                // bb is the index_of entry for the feedback term.
                bb = index_of[msk ^ par[0]];
                // When bb equals nn the feedback is zero, so no coefficients are added and the
                // register only shifts. Otherwise rs_modnn keeps each exponent sum inside the
                // alpha_to range.
                if (bb != nn)
                    for (j = 1; j < nroots; j++)
                        par[j] ^= alpha_to[Module1.rs_modnn(rs, bb + genpoly[nroots - j])];
                // Shifts parity one symbol toward index 0, so par[0] is combined with the next
                // data symbol.
                Module1.memmove(par, par + 1, (uint)((nroots - 1) * 2));
                // The freed last slot gets the feedback times genpoly[0], or zero when the
                // feedback was zero.
                par[nroots - 1] = bb != nn ? (ushort)alpha_to[Module1.rs_modnn(rs, bb + genpoly[0])] : (ushort)0;
            }
            return 0;
        }

        /// <summary>
        /// Same register as encode_rs8, but it reads 16-bit data symbols.
        /// </summary>
        private static unsafe int encode_rs16(rs_control* rs, ushort* data, int len, ushort* par, ushort invmsk)
        {
            int j;
            int i;
            ushort* alpha_to;
            ushort* index_of;
            ushort* genpoly;
            int nroots;
            int pad;
            int nn;
            ushort mask;
            ushort msk;
            ushort bb;

            nn = rs->nn;
            nroots = rs->nroots;
            alpha_to = rs->alpha_to;
            index_of = rs->index_of;
            genpoly = rs->genpoly;
            mask = (ushort)rs->nn;
            pad = nn - nroots - len;

            if (pad < 0 || pad >= nn)
                throw new ArgumentOutOfRangeException(string.Format("Invalid data length, must be in [0..??] range", nroots));

            for (i = 0; i < len; i++, data++)
            {
                msk = (ushort)((data[0] ^ invmsk) & mask);
                bb = index_of[msk ^ par[0]];
                if (bb != nn)
                    for (j = 1; j < nroots; j++)
                        par[j] ^= alpha_to[Module1.rs_modnn(rs, bb + genpoly[nroots - j])];
                Module1.memmove(par, par + 1, (uint)((nroots - 1) * 2));
                par[nroots - 1] = bb != nn ? (ushort)alpha_to[Module1.rs_modnn(rs, bb + genpoly[0])] : (ushort)0;
            }
            return 0;
        }

        #endregion

        #region Public constructors

        /// <summary>
        /// Builds the control block. nroots sets how many parity symbols Encode returns and the
        /// minimum parity length Decode accepts.
        /// </summary>
        public unsafe ReedSolomon(int symsize, int gfpoly, int fcr, int prim, int nroots)
        {
            rs = init_rs(symsize, gfpoly, fcr, prim, nroots);
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Narrows each int to 16 bits, encodes with zeroed parity, and returns nroots parity
        /// symbols widened back to int. Only the low 16 bits of each value take part.
        /// </summary>
        public unsafe int[] Encode(int[] data, int len)
        {
            int i, len2;
            ushort* _ecc;
            ushort* _data;
            int[] ecc = null;

            _data = (ushort*)Module1.malloc((uint)(len * 2));
            // len2 is the parity size in bytes, nroots 16-bit symbols. For example, nroots 8 gives
            // 16 bytes and an 8-element result.
            len2 = rs->nroots * 2;
            _ecc = (ushort*)Module1.malloc((uint)len2);

            Module1.memset(_ecc, 0, (uint)len2);
            ecc = new int[len2 / 2];

            try
            {
                for (i = 0; i < len; i++)
                    _data[i] = (ushort)data[i];

                encode_rs16(rs, _data, len, _ecc, 0);

                for (i = 0; i < len2 / 2; ++i)
                    ecc[i] = _ecc[i];
            }
            finally
            {
                Module1.free(_ecc);
                Module1.free(_data);
            }

            return ecc;
        }

        public int[] Encode(int[] data)
        {
            int[] retVal;

            retVal = Encode(data, data.Length);

            return retVal;
        }

        /// <summary>
        /// Encodes len bytes as 8-bit symbols. Parity is kept in nroots 16-bit slots, so the result
        /// is the raw bytes of those slots in the platform's byte order. Decode(byte[], ...) reads
        /// parity back in this same layout.
        /// </summary>
        public unsafe byte[] Encode(byte[] data, int len)
        {
            byte* _ecc;
            int nBytes;
            byte* _data;
            byte[] ecc = null;

            _data = (byte*)Module1.malloc((uint)len);
            // nroots 16-bit slots; for example, nroots 10 gives a 20-byte result.
            nBytes = rs->nroots * 2;
            _ecc = (byte*)Module1.malloc((uint)nBytes);
            // Zeroed parity starts a new code, because encode_rs8 continues whatever par holds.
            Module1.memset(_ecc, 0, (uint)nBytes);
            ecc = new Byte[nBytes];

            IntPtr srcPointer, dstPointer;

            try
            {
                dstPointer = new IntPtr(_data);
                Marshal.Copy(data, 0, dstPointer, len);

                encode_rs8(rs, _data, len, (ushort*)_ecc, 0);

                srcPointer = new IntPtr(_ecc);
                Marshal.Copy(srcPointer, ecc, 0, nBytes);
            }
            finally
            {
                Module1.free(_ecc);
                Module1.free(_data);
            }

            return ecc;
        }

        public byte[] Encode(byte[] data)
        {
            byte[] retVal;

            retVal = Encode(data, data.Length);

            return retVal;
        }

        /// <summary>
        /// Copies data and parity into 16-bit buffers, lets decode_rs16 locate errors, and XORs
        /// each error value into its data position. Positions outside 0 to len-1 count as parity
        /// errors and are not applied here. Both arrays are written back only when at least one
        /// error was reported.
        /// </summary>
        public unsafe CompareResult Decode(int[] data, int len, int[] ecc, int ecc_len)
        {
            int i;
            CompareResult retVal = CompareResult.Unknown;
            unsafe
            {
                int nBytes;

                if (data == null || len < 0 || len > data.Length)
                    throw new ArgumentOutOfRangeException("len");
                // Here parity length is counted in symbols: at least nroots ints.
                if (ecc == null || ecc_len < rs->nroots || ecc_len > ecc.Length)
                    throw new ArgumentOutOfRangeException("ecc_len");

                // Room for nroots error positions, matched by nroots error values in _corrected.
                int* _errloc = (int*)Module1.malloc((uint)(rs->nroots * 4));
                ushort* _corrected;

                Module1.memset(_errloc, 0, (uint)(rs->nroots * 4));

                ushort* _ecc;
                ushort* _data;

                _corrected = (ushort*)Module1.malloc((uint)(rs->nroots * 2));
                Module1.memset(_corrected, 0, (uint)(rs->nroots * 2));
                _ecc = (ushort*)Module1.malloc((uint)(ecc_len * 2));
                _data = (ushort*)Module1.malloc((uint)(len * 2));

                for (i = 0; i < len; ++i)
                    _data[i] = (ushort)data[i];

                for (i = 0; i < ecc_len; ++i)
                    _ecc[i] = (ushort)ecc[i];

                #region Do the actual decoding magic

                // A positive result is the number of entries filled in _errloc and _corrected.
                // Zero means no error, and any other value is reported as Uncorractable.
                nBytes = decode_rs16(rs, _data, _ecc, len, null, 0, _errloc, 0, _corrected);

                if (nBytes > 0)
                {
                    for (i = 0; i < nBytes; ++i)
                    {
                        int errloc_i = _errloc[i];

                        // For example, with len 10, position 12 lies beyond the data, so data is
                        // unchanged and it counts as a parity error.
                        if (errloc_i >= 0 && errloc_i < len)
                        {
                            _data[errloc_i] ^= _corrected[i];

                            if (retVal == CompareResult.EccError || retVal == CompareResult.BothErrors)
                            {
                                retVal = CompareResult.BothErrors;
                            }
                            else
                            {
                                retVal = CompareResult.Correctable;
                            }
                        }
                        else
                        {
                            // If data was already corrected the result becomes BothErrors;
                            // otherwise it is EccError.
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

                    for (i = 0; i < len; i++)
                        data[i] = _data[i];

                    for (i = 0; i < ecc_len; ++i)
                        ecc[i] = _ecc[i];
                }
                else
                    if (nBytes == 0)
                    retVal = CompareResult.NoError;
                else
                    retVal = CompareResult.Uncorractable;

                #endregion

                Module1.free(_errloc);
                Module1.free(_corrected);
                Module1.free(_ecc);
                Module1.free(_data);

                return retVal;
            }
        }

        public CompareResult Decode(int[] data, int[] ecc)
        {
            CompareResult retVal;

            retVal = Decode(data, data.Length, ecc, ecc.Length);

            return retVal;
        }

        /// <summary>
        /// In this overload data bytes are 8-bit symbols, while ecc is the byte image of nroots
        /// 16-bit slots as produced by Encode(byte[]).
        /// </summary>
        public unsafe CompareResult Decode(byte[] data, int len, byte[] ecc, int ecc_len)
        {
            CompareResult retVal = CompareResult.Unknown;
            unsafe
            {
                int i;
                int nBytes;

                if (data == null || len < 0 || len > data.Length)
                    throw new ArgumentOutOfRangeException("len");
                // Because each parity slot takes 2 bytes, at least nroots*2 bytes are required.
                if (ecc == null || ecc_len < rs->nroots * 2 || ecc_len > ecc.Length)
                    throw new ArgumentOutOfRangeException("ecc_len");

                int* _errloc = (int*)Module1.malloc((uint)(rs->nroots * 4));
                ushort* _corrected;

                Module1.memset(_errloc, 0, (uint)(rs->nroots * 4));

                ushort* _ecc;
                byte* _data;

                _corrected = (ushort*)Module1.malloc((uint)(rs->nroots * 2));
                Module1.memset(_corrected, 0, (uint)(rs->nroots * 2));
                // The buffer is sized in bytes but handed to decode_rs8 as ushort slots.
                _ecc = (ushort*)Module1.malloc((uint)ecc_len);
                _data = (byte*)Module1.malloc((uint)len);

                IntPtr dstPointer;

                dstPointer = new IntPtr(_data);
                Marshal.Copy(data, 0, dstPointer, len);

                IntPtr srcPointer;

                srcPointer = new IntPtr(_ecc);
                Marshal.Copy(ecc, 0, srcPointer, ecc_len);

                #region Do the actual decoding magic

                // Uses the same result convention as the 16-bit overload.
                nBytes = decode_rs8(rs, _data, _ecc, len, null, 0, _errloc, 0, _corrected);

                if (nBytes > 0)
                {
                    for (i = 0; i < nBytes; ++i)
                    {
                        int errloc_i = _errloc[i];

                        if (errloc_i >= 0 && errloc_i < len)
                        {
                            // Only the low byte of the error value is applied, matching 8-bit
                            // symbols.
                            _data[errloc_i] ^= (byte)_corrected[i];

                            if (retVal == CompareResult.EccError || retVal == CompareResult.BothErrors)
                            {
                                retVal = CompareResult.BothErrors;
                            }
                            else
                            {
                                retVal = CompareResult.Correctable;
                            }
                        }
                        else
                        {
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
                Module1.free(_corrected);
                Module1.free(_ecc);
                Module1.free(_data);

                return retVal;
            }
        }

        public CompareResult Decode(byte[] data, byte[] ecc)
        {
            CompareResult retVal;

            retVal = Decode(data, data.Length, ecc, ecc.Length);
            return retVal;
        }

        #endregion

        #region Private dispose and finalize methods

        /// <summary>
        /// Finalizer path for instances that were never disposed.
        /// </summary>
        ~ReedSolomon()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both release paths drop this instance's use of the block once and null the field, so a
        /// repeated call does nothing.
        /// </summary>
        unsafe void priv_Dispose()
        {
            if (rs != null)
            {
                free_rs(rs);
                rs = null;
            }
        }

        unsafe void priv_Finalize()
        {
            if (rs != null)
            {
                free_rs(rs);
                rs = null;
            }
        }

        /// <summary>
        /// A_0 is true when called from Dispose and false when called from the finalizer. Both end
        /// in free_rs.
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
        /// Releases the block now and suppresses the finalizer, which would find nothing left to
        /// free.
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
