/*
 * Passes each member straight to one List<T>, which keeps the items and does the search.
 */
using System.Collections;
using System.Collections.Generic;

namespace LorriVo.Windows.Collections
{
    /// <summary>
    /// A big list with no limit on its size.
    /// </summary>
    internal sealed class UnlimitedBigList<T> : IBigList<T>
    {
        private readonly List<T> _list = new List<T>();

        public T this[int index]
        {
            get => _list[index];
            set => _list[index] = value;
        }

        public int Count => _list.Count;

        public void Add(T item) => _list.Add(item);

        public void Clear() => _list.Clear();

        /// <summary>
        /// The result is right only when the items are already sorted by the default comparer,
        /// because Add does not sort them.
        /// </summary>
        public int BinarySearch(T item) => _list.BinarySearch(item);

        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }
}
