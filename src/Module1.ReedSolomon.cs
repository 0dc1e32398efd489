/* Module1's member for Reed-Solomon: reducing an exponent of alpha modulo nn. */
internal static unsafe partial class Module1
{
    internal static int rs_modnn(rs_control* rs, int x)
    {
        int retVal;

        retVal = x % rs->nn;
        return retVal;
    }
}
