/*
 * Creates thousands of undisposed BCH and ReedSolomon codecs and requires the working set to grow
 * by less than 48 MB, so their finalizers must release the unmanaged tables.
 */
namespace ECC.Tests
{
    using System;
    using System.Diagnostics;
    using Xunit;

    public class FinalizerTests
    {
        private static long Resident()
        {
            // Collect, wait for finalizers, then collect again, so that memory released by
            // finalizers is gone before the working set is read.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            return Process.GetCurrentProcess().WorkingSet64;
        }

        [Fact]
        public void CodecsLeftToTheCollectorFreeTheirTables()
        {
            // A warm-up, so one-time growth lands in the baseline.
            for (int i = 0; i < 200; ++i)
                new BCH(13, 8).Encode(new ReedSolomon(12, 0x1053, 1, 1, 32).Encode(new byte[16]));
            long before = Resident();

            for (int i = 0; i < 6000; ++i)
                new BCH(13, 8).Encode(new ReedSolomon(12, 0x1053, 1, 1, 32).Encode(new byte[16]));

            /* 6000 of each, leaked, would hold over 400 MB for BCH(13, 8) and 96 MB for ReedSolomon */
            Assert.InRange(Resident() - before, long.MinValue, 48L << 20);
        }
    }
}
