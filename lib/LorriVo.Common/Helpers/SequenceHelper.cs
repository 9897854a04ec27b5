/*
 * Provides ordinal and comparison-based string equality, linear searches over strings, arrays and
 * raw character memory, and in-place array edits. The generic search uses
 * EqualityComparer<T>.Default, so it follows the element type's own Equals.
 */
using System;
using System.Collections.Generic;

namespace LorriVo.Common.Helpers
{
    public static class SequenceHelper
    {
        /// <summary>
        /// The comparison is ordinal, so character codes are compared exactly. Two nulls are equal,
        /// and a null never equals a string.
        /// </summary>
        public static bool Equals(string? a, string? b) => string.Equals(a, b, StringComparison.Ordinal);

        public static bool Equals(string? a, string? b, StringComparison comparison) => string.Equals(a, b, comparison);

        public static bool Contains(string value, char item) => value.IndexOf(item) >= 0;

        public static bool Contains<T>(T[] array, T item) => IndexOf(array, item) >= 0;

        public static int IndexOf<T>(T[] array, T item)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < array.Length; i++)
            {
                if (comparer.Equals(array[i], item))
                    return i;
            }
            return -1;
        }

        public static int IndexOf(string value, char item, int startIndex) => value.IndexOf(item, startIndex);

        /// <summary>The first <paramref name="item"/> among <paramref name="length"/> characters from
        /// <paramref name="pointer"/>, or the end of them when there is none.</summary>
        public static unsafe char* PointerIndexOf(char* pointer, nuint length, char item)
        {
            // A missing item gives pointer + length instead of null, so callers compare the result
            // with that end. A length of zero returns pointer at once.
            char* end = pointer + length;
            for (char* p = pointer; p < end; p++)
            {
                if (*p == item)
                    return p;
            }
            return end;
        }

        /// <summary>
        /// Changes the array in place: [5, 3] minus 2 becomes [3, 1].
        /// </summary>
        public static void Substract(int[] array, int value)
        {
            for (int i = 0; i < array.Length; i++)
                array[i] -= value;
        }

        public static void Clear<T>(T[] array) => Array.Clear(array, 0, array.Length);
    }
}
