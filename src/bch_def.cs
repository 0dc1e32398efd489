/* One of BCH_Dhara's fixed codes over GF(2^13): what its encoder and repair read. */
internal struct bch_def
{
    public ulong generator;  // the generator polynomial, bit k the coefficient of x^k
    public int degree;       // its degree: 13 times the bits the code mends
    public int ecc_bytes;    // ceil(degree / 8)

    public bch_def(ulong generator, int degree, int ecc_bytes)
    {
        this.generator = generator;
        this.degree = degree;
        this.ecc_bytes = ecc_bytes;
    }
}
