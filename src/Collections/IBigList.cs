using System.Collections.Generic;

namespace LorriVo.Windows.Collections
{
    /// <summary>
    /// A list of many items kept in order, searched by binary search.
    /// </summary>
    internal interface IBigList<T> : IEnumerable<T>
    {
        T this[int index] { get; set; }

        int Count { get; }

        void Add(T item);

        void Clear();

        /// <summary>The index of <paramref name="item"/>, or the complement of the index it would
        /// be put at; the items must be sorted.</summary>
        int BinarySearch(T item);
    }
}
