/*
 * Runs all three codecs over the same bytes. Each codec's Encode and Decode are passed to Show as
 * delegates, so one routine drives every codec the same way. The disposable codecs are disposed as
 * soon as their line is printed.
 */
namespace ECC.Example
{
    using System;
    using System.Text;

    /* Encodes the text given on the command line with each codec, flips three bits, decodes, and prints
       each codec's verdict with the text it restored. */
    internal static class Program
    {
        private static void Show(string name, byte[] text, Func<byte[], byte[]> encode, Func<byte[], byte[], CompareResult> decode)
        {
            // Each codec gets its own copy, so the flips below never reach text and every codec
            // starts from the same bytes.
            byte[] data = (byte[])text.Clone();
            byte[] ecc = encode(data);

            // For a 30-byte text the flips hit bytes 0, 10 and 20 with masks 2, 4 and 8.
            for (int i = 0; i < 3; ++i)
                data[i * data.Length / 3] ^= (byte)(2 << i);

            CompareResult verdict = decode(data, ecc);
            Console.WriteLine("{0,-32} {1,-13} {2}", name, verdict, Encoding.UTF8.GetString(data));
        }

        private static void Main(string[] args)
        {
            byte[] text = Encoding.UTF8.GetBytes(args.Length > 0 ? string.Join(" ", args) : "Hello, error-correcting world!");

            using (BCH bch = new BCH(13, 4))
                Show("BCH(13, 4)", text, bch.Encode, bch.Decode);

            BCH_Dhara dhara = new BCH_Dhara(4);
            Show("BCH_Dhara(4)", text, dhara.Encode, dhara.Decode);

            using (ReedSolomon rs = new ReedSolomon(8, 0x11d, 0, 1, 16))
                Show("ReedSolomon(8, 0x11d, 0, 1, 16)", text, rs.Encode, rs.Decode);
        }
    }
}
