/*
 * A list over an array the caller supplies, filled from the front and never reallocated. Add and
 * Insert throw once Count reaches the array's length, and reads check the index against Count.
 * AsArray gives back that same array with its unused tail, while ToArray copies only the first
 * Count items.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LorriVo.Common.Collections
{
    /// <summary>
    /// A list over an array it is handed (often rented from a pool); it never grows past that
    /// array, and <see cref="AsArray"/> gives the array back.
    /// </summary>
    public sealed class FixedArrayList<T> : IEnumerable<T>
    {
        private readonly T[] _array;
        private int _count;

        public FixedArrayList(T[] array, int count)
        {
            // Count may equal the array's length, which makes a full list. The unsigned cast also
            // rejects negative counts.
            if ((uint)count > (uint)array.Length)
                throw new ArgumentOutOfRangeException(nameof(count));
            _array = array;
            _count = count;
        }

        public int Count => _count;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)_count)
                    throw new ArgumentOutOfRangeException(nameof(index));
                return _array[index];
            }
        }

        public void Add(T item)
        {
            if (_count >= _array.Length)
                throw new InvalidOperationException("The list is full.");
            _array[_count++] = item;
        }

        public void Insert(int index, T item)
        {
            // An index equal to Count is allowed and appends.
            if ((uint)index > (uint)_count)
                throw new ArgumentOutOfRangeException(nameof(index));
            if (_count >= _array.Length)
                throw new InvalidOperationException("The list is full.");
            // Shifts items from index one place to the right. For example, with [a, b, c] and
            // index 1, b and c move to slots 2 and 3 before the new item fills slot 1.
            Array.Copy(_array, index, _array, index + 1, _count - index);
            _array[index] = item;
            _count++;
        }

        public T[] AsArray() => _array;

        public T[] ToArray()
        {
            T[] result = new T[_count];
            Array.Copy(_array, result, _count);
            return result;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < _count; i++)
                yield return _array[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
