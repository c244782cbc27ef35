/*
 * Issues 16-bit frame sequence numbers to callers on any thread, without locks.
 */
using System.Threading;

namespace DataMan
{
    public static class Seq
    {
        private static int _seq;

        public static ushort Increment()
        {
            // Interlocked gives concurrent callers distinct values, and the cast keeps the low 16
            // bits, so the first call returns 1 and the 65536th returns 0.
            return (ushort)Interlocked.Increment(ref _seq);
        }
    }
}
