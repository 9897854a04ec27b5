/*
 * Keeps the most recent items in a fixed-size ring buffer. Once the array is full, each Add
 * overwrites the oldest slot and moves the start forward, so logical index 0 is always the oldest
 * item still held. _startIndex and _count map logical indexes to physical slots through
 * PhysicalIndex, which both the indexer and the struct enumerator use. Fill and BinarySearch
 * repeat the same wrap-around arithmetic inline, and BinarySearch expects the items to be sorted
 * in logical order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LorriVo.Common.Helpers;

namespace LorriVo.Windows.Collections
{
    internal sealed partial class LimitedBigList<T> : IBigList<T>
    {
        private readonly T[] _array;

        /// <summary>
        /// Physical slot of logical index 0. It stays 0 until the buffer is full, which is what
        /// lets Add append at array[count].
        /// </summary>
        private int _startIndex;
        private int _count;

        public LimitedBigList(int capacity)
        {
            // A negative capacity makes this allocation throw. A capacity of zero leaves no slot,
            // so the first Add fails when it writes array[0].
            this._array = new T[capacity];
            this._startIndex = 0;
            this._count = 0;
        }

        public int Count => this._count;

        /// <summary>
        /// Logical index: 0 is the oldest item.
        /// </summary>
        public T this[int index]
        {
            get => this._array[PhysicalIndex(index)];
            set => this._array[PhysicalIndex(index)] = value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int PhysicalIndex(int index)
        {
            // Casting to uint turns a negative index into a huge value, so this one comparison
            // rejects both negative and too-large indexes.
            if ((uint)index >= (uint)this._count)
                throw new ArgumentOutOfRangeException(nameof(index));
            // Example: capacity 4, start 3 and index 2 give (3 + 2) % 4 = 1.
            return (this._startIndex + index) % this._array.Length;
        }

        public void Add(T item)
        {
            var array = this._array;
            int length = array.Length;
            int startIndex = this._startIndex;
            int count = this._count;
            if (count < length)
            {
                // The buffer is not full yet, so start is still 0 and the next free slot is
                // array[count].
                array[count++] = item;
                this._count = count;
            }
            else
            {
                // The buffer is full, so the oldest item is overwritten and the start advances.
                // Example: capacity 3 holding a,b,c at start 0; adding d gives [d,b,c] with start
                // 1, so the logical order becomes b,c,d.
                array[startIndex] = item;
                this._startIndex = startIndex = (startIndex + 1) % length;
            }
        }

        public void Clear()
        {
            // Slots are cleared only when neither helper reports T as unmanaged. Otherwise the old
            // values stay in the array, where Unwrap still exposes them, but start and count are
            // reset either way.
            if (!(UnsafeHelper.IsUnmanageType<T>() || UnsafeHelper.IsUnmanageTypeSlow(typeof(T))))
                Array.Clear(this._array, 0, this._array.Length);
            this._startIndex = 0;
            this._count = 0;
        }

        public void Fill(T item, int startIndex, int count)
        {
            var array = this._array;
            int length = array.Length;

            // The range is checked against capacity, not Count, so the logical start plus count
            // must fit within the array length.
            if (startIndex + count > length)
                throw new ArgumentOutOfRangeException(startIndex >= length ? nameof(startIndex) : nameof(count));

            startIndex += this._startIndex;
            // Example: capacity 8, start 6, Fill(x, 0, 4) gives physical 6..9, which FillCore
            // splits into 6..7 and 0..1.
            int endIndex = startIndex + count - 1;

            if (startIndex < length)
            {
                // Task starts at the first of array
                FillCore(array, length, item, startIndex, endIndex);
            }
            else
            {
                // Task starts at the second part of the array
                startIndex -= length;
                // The start itself lies past the array end, so both ends shift back by length; the
                // bound check keeps the shifted end below length.
                endIndex -= length;
                FillCore(array, length, item, startIndex, endIndex);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void FillCore(T[] array, int length, T item, int startIndex, int endIndex)
        {
            if (endIndex < length)
            {
                // ALL EQUALS -> xxxxxxxAxxxxxxxx
                for (int i = startIndex; i <= endIndex; i++)
                {
                    array[i] = item;
                }
            }
            else
            {
                // PART EQUALS -> AAAxxxxxxxxAAAAA
                for (int i = startIndex; i < length; i++)
                {
                    array[i] = item;
                }
                // This turns the end into a count of slots taken from the array start: endIndex 9
                // with length 8 gives 2, covering slots 0 and 1.
                endIndex = endIndex - length + 1;
                for (int i = 0; i < endIndex; i++)
                {
                    array[i] = item;
                }
            }
        }

        public int BinarySearch(T item)
        {
            var array = this._array;
            int length = array.Length;
            int startIndex = this._startIndex;
            int count = this._count;
            // Until the buffer wraps, items sit in physical order in array[0..count), so a single
            // search covers them.
            if (count < length || startIndex == 0)
                return Array.BinarySearch(array, 0, count, item);
            // Otherwise the logical order is array[start..length) followed by array[0..start). The
            // first run is searched first, then the second.
            int mainSectorCount = length - startIndex;
            int searchResult = Array.BinarySearch(array, startIndex, mainSectorCount, item);
            if (searchResult >= 0)
                return searchResult - startIndex;
            searchResult = ~searchResult; // Convert result from negative to positive values
            if (searchResult == startIndex) // Value is less than every stored value
                return -1;
            if (searchResult < length) // Value is in section 1
                return ~(searchResult - startIndex);
            // Conditionals above means value is in section 2
            searchResult = Array.BinarySearch(array, 0, startIndex, item);
            if (searchResult >= 0)
                return searchResult + mainSectorCount;
            searchResult = ~searchResult; // Convert result from negative to positive values
            return ~(searchResult + mainSectorCount);
        }

        public bool IsHitLimit() => this._count >= this._array.Length;

        /// <summary>
        /// Returns the backing array itself, in physical order and at full capacity length, not
        /// trimmed to Count.
        /// </summary>
        public T[] Unwrap() => this._array;

        public Enumerator GetEnumerator() => new Enumerator(this);

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => new Enumerator(this);

        IEnumerator IEnumerable.GetEnumerator() => new Enumerator(this);

        public struct Enumerator : IEnumerator<T>
        {
            private readonly LimitedBigList<T> _list;
            private int _index;

            public Enumerator(LimitedBigList<T> list)
            {
                this._list = list;
                this._index = -1;
            }

            /// <summary>
            /// Reads go through the indexer, so items come in logical order, and reading Current
            /// before MoveNext throws ArgumentOutOfRangeException.
            /// </summary>
            public readonly T Current => _list[_index];

            readonly object IEnumerator.Current => this.Current;

            public readonly void Dispose()
            {
                // Do nothing
            }

            public bool MoveNext()
            {
                // Count is reread on every step, and no check is made for changes made during
                // enumeration.
                if (_index + 1 < _list.Count)
                {
                    _index++;
                    return true;
                }
                else
                    return false;
            }

            public void Reset() => this._index = -1;
        }
    }
}
