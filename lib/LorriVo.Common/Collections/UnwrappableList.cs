/*
 * A growable list that keeps its items in the first Count slots of an array, which Unwrap hands
 * out directly so callers can work on the storage without copying. Growth doubles the array
 * through Array.Resize, which puts a new array in place, so an array taken by Unwrap stops
 * following the list after any growth. Removal shifts later items down and clears the freed slot.
 * Searches, Sort and CopyTo look only at the used range, and the struct Enumerator reads the
 * list's current array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LorriVo.Common.Collections
{
    /// <summary>
    /// A list whose backing array can be taken with <see cref="Unwrap"/>; only its first
    /// <see cref="Count"/> items are in use.
    /// </summary>
    public class UnwrappableList<T> : IList<T>, IReadOnlyList<T>
    {
        private T[] _items;
        private int _count;

        public UnwrappableList() : this(0) { }

        public UnwrappableList(int capacity)
        {
            // A capacity of 0 uses the shared empty array, so an unused list allocates nothing.
            // The first Add then grows it to four slots.
            _items = capacity > 0 ? new T[capacity] : Array.Empty<T>();
        }

        public UnwrappableList(IEnumerable<T> collection) : this(0) => AddRange(collection);

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)_count)
                    throw new ArgumentOutOfRangeException(nameof(index));
                return _items[index];
            }
            set
            {
                if ((uint)index >= (uint)_count)
                    throw new ArgumentOutOfRangeException(nameof(index));
                _items[index] = value;
            }
        }

        public int Count => _count;

        public bool IsReadOnly => false;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T[] Unwrap() => _items;

        private void EnsureCapacity(int min)
        {
            if (_items.Length >= min)
                return;
            // The new capacity is double the old one, or four when empty, raised to min when that
            // is larger. A full list of 4 becomes 8, while adding 10 items to an empty list goes
            // straight to 10.
            int newCapacity = Math.Max(_items.Length == 0 ? 4 : _items.Length * 2, min);
            Array.Resize(ref _items, newCapacity);
        }

        public void Add(T item)
        {
            EnsureCapacity(_count + 1);
            _items[_count++] = item;
        }

        public void AddRange(IEnumerable<T> collection)
        {
            if (collection is ICollection<T> c)
            {
                // A collection with a known count is sized for in one step and copied in bulk,
                // instead of being added item by item.
                EnsureCapacity(_count + c.Count);
                c.CopyTo(_items, _count);
                _count += c.Count;
                return;
            }
            foreach (T item in collection)
                Add(item);
        }

        public void Insert(int index, T item)
        {
            if ((uint)index > (uint)_count)
                throw new ArgumentOutOfRangeException(nameof(index));
            EnsureCapacity(_count + 1);
            // Inserting at index equal to Count appends, so nothing needs to shift.
            if (index < _count)
                Array.Copy(_items, index, _items, index + 1, _count - index);
            _items[index] = item;
            _count++;
        }

        /// <summary>
        /// Only the used range is searched, with default equality, so the default values past Count
        /// never match a search for default.
        /// </summary>
        public int IndexOf(T item) => Array.IndexOf(_items, item, 0, _count);

        public bool Contains(T item) => IndexOf(item) >= 0;

        public T? Find(Predicate<T> match)
        {
            for (int i = 0; i < _count; i++)
            {
                if (match(_items[i]))
                    return _items[i];
            }
            return default;
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            if ((uint)index >= (uint)_count)
                throw new ArgumentOutOfRangeException(nameof(index));
            // Decrementing first makes _count the index of the last used slot. That slot is
            // cleared after the shift, so the array keeps no reference to the removed item.
            _count--;
            if (index < _count)
                Array.Copy(_items, index + 1, _items, index, _count - index);
            _items[_count] = default!;
        }

        public void Clear()
        {
            // Only the used range needs clearing, since the slots past Count already hold default
            // values.
            Array.Clear(_items, 0, _count);
            _count = 0;
        }

        /// <summary>
        /// Sorts only the first Count items, so the unused slots stay at the end.
        /// </summary>
        public void Sort(IComparer<T>? comparer) => Array.Sort(_items, 0, _count, comparer);

        public void Sort(Comparison<T> comparison) => Sort(Comparer<T>.Create(comparison));

        /// <summary>
        /// Copies Count items, so the target needs that much room from arrayIndex onward.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex) => Array.Copy(_items, 0, array, arrayIndex, _count);

        public T[] ToArray()
        {
            T[] result = new T[_count];
            Array.Copy(_items, result, _count);
            return result;
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public struct Enumerator : IEnumerator<T>
        {
            private readonly UnwrappableList<T> _list;
            private int _index;

            internal Enumerator(UnwrappableList<T> list)
            {
                _list = list;
                _index = -1;
            }

            public readonly T Current => _list._items[_index];

            readonly object? IEnumerator.Current => Current;

            /// <summary>
            /// The enumerator starts before the first item, so the first MoveNext moves to index 0.
            /// At each step it reads the list's live count and array.
            /// </summary>
            public bool MoveNext() => ++_index < _list._count;

            public void Reset() => _index = -1;

            public readonly void Dispose() { }
        }
    }
}
