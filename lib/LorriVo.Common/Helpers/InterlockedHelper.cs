using System.Runtime.CompilerServices;
using System.Threading;

namespace LorriVo.Common.Helpers
{
    public static class InterlockedHelper
    {
        public static T? Read<T>(in T? location) where T : class => Volatile.Read(ref Unsafe.AsRef(in location));

        public static int Read(in int location) => Volatile.Read(ref Unsafe.AsRef(in location));

        public static long Read(in long location) => Interlocked.Read(ref Unsafe.AsRef(in location));

        /// <summary>Raises <paramref name="location"/> to <paramref name="value"/> if it is lower, and
        /// gives the value it holds afterwards.</summary>
        public static int Max(ref int location, int value)
        {
            int current = Volatile.Read(ref location);
            while (current < value)
            {
                int original = Interlocked.CompareExchange(ref location, value, current);
                if (original == current)
                    return value;
                current = original;
            }
            return current;
        }

        /// <summary>Raises <paramref name="location"/> to <paramref name="value"/> if it is lower, and
        /// gives the value it holds afterwards.</summary>
        public static float Max(ref float location, float value)
        {
            float current = Volatile.Read(ref location);
            while (current < value)
            {
                float original = Interlocked.CompareExchange(ref location, value, current);
                if (original == current)
                    return value;
                current = original;
            }
            return current;
        }

        /// <summary>Sets the bits of <paramref name="value"/> in <paramref name="location"/> and gives
        /// the value it held before.</summary>
        public static long Or(ref long location, long value)
        {
            long current = Interlocked.Read(ref location);
            while (true)
            {
                long original = Interlocked.CompareExchange(ref location, current | value, current);
                if (original == current)
                    return original;
                current = original;
            }
        }

        public static int Or(ref int location, int value)
        {
            int current = Volatile.Read(ref location);
            while (true)
            {
                int original = Interlocked.CompareExchange(ref location, current | value, current);
                if (original == current)
                    return original;
                current = original;
            }
        }
    }
}
