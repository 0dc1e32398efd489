/* Module1's members for BCH: moving the ECC between bytes and the encoder's 32-bit words,
   and feeding single bytes through the encoder's first remainder table. */
internal static unsafe partial class Module1
{
    /* Loads the ecc_bytes ECC bytes into the ECC words, big-endian, zero-padded. */
    internal static void load_ecc(bch_control* bch, uint* words, byte* bytes)
    {
        int nwords = (bch->m * bch->t + 31) / 32;

        for (int i = 0; i < nwords * 4; ++i)
            words[i / 4] = (words[i / 4] << 8) | (i < bch->ecc_bytes ? bytes[i] : 0U);
    }

    /* Stores the ECC words back into ecc_bytes bytes. */
    internal static void store_ecc(bch_control* bch, byte* bytes, uint* words)
    {
        for (int i = 0; i < bch->ecc_bytes; ++i)
            bytes[i] = (byte)(words[i / 4] >> (24 - 8 * (i % 4)));
    }

    /* Feeds len bytes, one at a time, into the remainder held in words. */
    internal static void encode_bch_bytes(bch_control* bch, byte* data, uint len, uint* words)
    {
        int nwords = (bch->m * bch->t + 31) / 32;

        for (uint i = 0; i < len; ++i)
        {
            uint* tab = bch->mod8_tab + ((words[0] >> 24) ^ data[i]) * (uint)nwords;

            for (int j = 0; j < nwords - 1; ++j)
                words[j] = ((words[j] << 8) | (words[j + 1] >> 24)) ^ tab[j];
            words[nwords - 1] = (words[nwords - 1] << 8) ^ tab[nwords - 1];
        }
    }
}
