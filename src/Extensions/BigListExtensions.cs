/*
 * Turns a BinarySearch result into a plain index. An exact match is returned as is; otherwise the
 * complemented insertion point is used.
 */
using System.Runtime.CompilerServices;
using LorriVo.Windows.Collections;

namespace LorriVo.Windows.Extensions
{
    internal static class BigListExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int BinarySearchForNextGreaterOrEquals<T>(this IBigList<T> _this, T item)
        {
            int result = _this.BinarySearch(item);
            if (result >= 0)
                return result;
            return ~result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int BinarySearchForNextLessOrEquals<T>(this IBigList<T> _this, T item)
        {
            int result = _this.BinarySearch(item);
            if (result >= 0)
                return result;
            // Example: for [1,3,5], searching 4 gives ~2, so the result is 1 (value 3). Searching
            // 0 gives -1.
            return ~result - 1;
        }
    }
}
