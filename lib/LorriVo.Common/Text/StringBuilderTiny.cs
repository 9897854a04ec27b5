/*
 * Builds a string by appending characters into a buffer the caller supplies. Once that buffer is
 * full, it moves to an array rented from ArrayPool and copies what was written so far.
 * SetStartPointer must set the buffer before any append. Every append ends in Write, which writes
 * to the rented array when there is one, and ToString reads from the same place. Dispose returns
 * any rented array and zeroes the state.
 */
using System;
using LorriVo.Common.Buffers;

namespace LorriVo.Common.Text
{
    /// <summary>
    /// A string builder that writes into a buffer its caller hands it (usually on the stack) and
    /// moves to a pooled array when that buffer is full. <see cref="Dispose"/> gives the pooled
    /// array back.
    /// </summary>
    public unsafe struct StringBuilderTiny : IDisposable
    {
        /// <summary>
        /// The caller's buffer. The builder never frees it and stops using it once an array is
        /// rented.
        /// </summary>
        private char* _start;
        /// <summary>
        /// How many characters the current target can hold: the caller's size, or the rented
        /// array's full length.
        /// </summary>
        private int _capacity;
        private char[]? _rented;
        private int _length;

        public readonly int Length => _length;

        public void SetStartPointer(char* buffer, int capacity)
        {
            _start = buffer;
            _capacity = capacity;
            _length = 0;
        }

        /// <summary>
        /// The new size is the largest of twice the current capacity, 256, and what the pending
        /// append needs. With capacity 64, length 64 and one more char, that is max(128, 256, 65) =
        /// 256. Rent may return a longer array, so the capacity is taken from the array itself.
        /// </summary>
        private void Grow(int needed)
        {
            int newCapacity = Math.Max(Math.Max(_capacity * 2, 256), _length + needed);
            char[] newArray = ArrayPool<char>.Shared.Rent(newCapacity);
            fixed (char* dest = newArray)
            {
                // The first growth copies from the caller's buffer through pointers. Later growths
                // copy from the old rented array, which is then returned to the pool.
                if (_rented is null)
                {
                    for (int i = 0; i < _length; i++)
                        dest[i] = _start[i];
                }
            }
            if (_rented is not null)
            {
                Array.Copy(_rented, newArray, _length);
                ArrayPool<char>.Shared.Return(_rented);
            }
            _rented = newArray;
            _capacity = newArray.Length;
        }

        private void Write(char c)
        {
            if (_length >= _capacity)
                Grow(1);
            if (_rented is null)
                _start[_length++] = c;
            else
                _rented[_length++] = c;
        }

        public void Append(char value) => Write(value);

        public void Append(char* value, int length)
        {
            // Growing once up front avoids repeated growth while the loop writes; Write still
            // grows if needed.
            if (_length + length > _capacity)
                Grow(length);
            for (int i = 0; i < length; i++)
                Write(value[i]);
        }

        public void Append(string? value)
        {
            if (value is null)
                return;
            Append(value, 0, value.Length);
        }

        public void Append(string value, int startIndex, int count)
        {
            if (startIndex < 0 || count < 0 || startIndex + count > value.Length)
                throw new ArgumentOutOfRangeException(nameof(count));
            if (_length + count > _capacity)
                Grow(count);
            for (int i = 0; i < count; i++)
                Write(value[startIndex + i]);
        }

        public void Append(StringBase value, int startIndex, int count) => Append(value.ToString(), startIndex, count);

        public void Append(string? value1, string? value2)
        {
            Append(value1);
            Append(value2);
        }

        public void Append(string? value1, string? value2, char value3)
        {
            Append(value1);
            Append(value2);
            Write(value3);
        }

        /// <summary>
        /// Formats into a temporary string, then copies that string in.
        /// </summary>
        public void AppendFormat(string format, params object?[] args) => Append(string.Format(format, args));

        /// <summary>Drops the last character, if there is one.</summary>
        public void RemoveLast()
        {
            // Only shortens the count; the character stays in the buffer until it is overwritten.
            if (_length > 0)
                _length--;
        }

        public override readonly string ToString() => ToString(0, _length);

        public readonly string ToString(int startIndex, int length)
        {
            // Bounds are checked against the characters written, not against the capacity.
            if (startIndex < 0 || length < 0 || startIndex + length > _length)
                throw new ArgumentOutOfRangeException(nameof(length));
            if (_rented is not null)
                return new string(_rented, startIndex, length);
            return new string(_start, startIndex, length);
        }

        public void Dispose()
        {
            // The field is cleared before the array goes back, so this builder no longer refers to
            // pooled memory.
            char[]? rented = _rented;
            _rented = null;
            _start = null;
            _capacity = 0;
            _length = 0;
            if (rented is not null)
                ArrayPool<char>.Shared.Return(rented);
        }
    }
}
