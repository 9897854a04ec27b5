/*
 * A growing list that keeps its items in arrays rented from the shared pool. When the array is
 * full, Add rents one of twice the length, copies the used items across and returns the old array
 * cleared. Dispose gives the current array back and leaves an empty one in its place. Items are
 * read by checked index or by enumeration, and ToArray copies them into a new array of exactly
 * Count items.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LorriVo.Common.Buffers
{
    /// <summary>
    /// A growing list whose storage is rented from <see cref="ArrayPool{T}.Shared"/> and given back
    /// on <see cref="Dispose"/>.
    /// </summary>
    public sealed class PooledList<T> : IEnumerable<T>, IDisposable
    {
        private T[] _array;
        private int _count;

        public PooledList() : this(4) { }

        public PooledList(int capacity)
        {
            // Math.Max keeps a capacity of 0 from renting an empty array, whose doubled length in
            // Add would stay zero.
            _array = ArrayPool<T>.Shared.Rent(Math.Max(capacity, 1));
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
            // The pool can hand out a longer array than was asked for, so fullness is checked
            // against the array's real length and not the requested capacity.
            if (_count == _array.Length)
            {
                T[] newArray = ArrayPool<T>.Shared.Rent(_array.Length * 2);
                Array.Copy(_array, newArray, _count);
                // Returning the array cleared stops the pool from keeping references to the items.
                ArrayPool<T>.Shared.Return(_array, true);
                _array = newArray;
            }
            _array[_count++] = item;
        }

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

        public void Dispose()
        {
            T[] array = _array;
            // An empty array means Dispose has already run, so a second call does nothing.
            if (array.Length == 0)
                return;
            _array = Array.Empty<T>();
            _count = 0;
            ArrayPool<T>.Shared.Return(array, true);
        }
    }
}
