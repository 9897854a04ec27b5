/*
 * Small stateless helpers over collections, dictionaries and arrays. They copy a collection to an
 * array, view a list as read-only, add items one at a time, search a slice of an array or a string
 * array under a chosen comparison, and read or remove dictionary entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LorriVo.Common.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// This is not an extension method because it lacks this, so it is called as
        /// CollectionExtensions.ToArray. It copies through CopyTo into an array of exactly Count
        /// items.
        /// </summary>
        public static T[] ToArray<T>(ICollection<T> collection)
        {
            T[] result = new T[collection.Count];
            collection.CopyTo(result, 0);
            return result;
        }

        /// <summary>
        /// A list that already implements IReadOnlyList, such as an array or a List&lt;T&gt;, comes
        /// back as it is. Any other list gets a ReadOnlyCollection wrapper that still shows later
        /// changes made to the list.
        /// </summary>
        public static IReadOnlyList<T> AsReadOnlyList<T>(this IList<T> list) => list as IReadOnlyList<T> ?? new ReadOnlyCollection<T>(list);

        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (T item in items)
                list.Add(item);
        }

        /// <summary>Whether <paramref name="item"/> is among the <paramref name="count"/> items from
        /// <paramref name="startIndex"/>.</summary>
        public static bool Contains<T>(this T[] array, T item, int startIndex, int count) => Array.IndexOf(array, item, startIndex, count) >= 0;
    }

    public static class DictionaryExtensions
    {
        /// <summary>
        /// Returns defaultValue when the key is missing, which is default(TValue) when none is
        /// passed.
        /// </summary>
        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default!)
            => dictionary.TryGetValue(key, out TValue? value) ? value : defaultValue;

        /// <summary>Removes the entry of <paramref name="key"/> and disposes its value.</summary>
        public static bool TryRemoveAndDispose<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key) where TValue : IDisposable?
        {
            // The value is disposed only after it has left the dictionary, so later lookups no
            // longer find it. A null value is removed without a dispose call.
            if (!dictionary.TryRemove(key, out TValue? value))
                return false;
            value?.Dispose();
            return true;
        }

        /// <summary>The index of the first string equal to <paramref name="value"/> under
        /// <paramref name="comparison"/>; -1 when none is.</summary>
        public static int IndexOf(this string[] array, string value, StringComparison comparison)
        {
            for (int i = 0; i < array.Length; i++)
            {
                if (string.Equals(array[i], value, comparison))
                    return i;
            }
            return -1;
        }
    }
}
