/*
 * Packs flags into 64-bit words. BitVector64 reads and writes single bits through an indexer,
 * combines whole words with bitwise operators, and offers compare-and-swap and exchange members
 * for atomic changes. BitVector256 spreads 256 flags over four BitVector64 fields and routes each
 * index to one of them. Both are structs, so they act on the storage they are called on. The
 * atomic members therefore only coordinate threads that reach the same field, not copies of it.
 */
using System;
using System.Threading;

namespace LorriVo.Common.Structures
{
    /// <summary>
    /// 64 flags in one 64-bit word; the Interlocked members change them atomically.
    /// </summary>
    public struct BitVector64 : IEquatable<BitVector64>
    {
        /// <summary>
        /// Bit i of this word is flag i, with bit 0 the least significant.
        /// </summary>
        private ulong _value;

        public BitVector64(ulong value) => _value = value;

        public bool this[int index]
        {
            readonly get => (_value & Bit(index)) != 0;
            set
            {
                if (value)
                    _value |= Bit(index);
                else
                    _value &= ~Bit(index);
            }
        }

        /// <summary>
        /// Builds the one-bit mask for an index, so 5 gives 0b100000. The unsigned comparison also
        /// rejects negatives, since -1 becomes 4294967295.
        /// </summary>
        private static ulong Bit(int index)
        {
            if ((uint)index >= 64u)
                throw new ArgumentOutOfRangeException(nameof(index));
            return 1UL << index;
        }

        /// <summary>Sets one flag atomically and gives the value it had before.</summary>
        public bool InterlockedSet(int index, bool value)
        {
            ulong bit = Bit(index);
            // Reinterprets the ulong field as a long in place, so the Interlocked calls, which
            // take long, work on this very field.
            ref long location = ref System.Runtime.CompilerServices.Unsafe.As<ulong, long>(ref _value);
            long current = Interlocked.Read(ref location);
            while (true)
            {
                // Computes the wanted word from the last one seen. Only the chosen bit changes, so
                // bits other threads set in the same word are kept.
                long next = value ? (long)((ulong)current | bit) : (long)((ulong)current & ~bit);
                long original = Interlocked.CompareExchange(ref location, next, current);
                // CompareExchange stores next only if the word still held current. Otherwise
                // another thread changed it, and the loop retries from the value it found.
                if (original == current)
                    return ((ulong)original & bit) != 0;
                current = original;
            }
        }

        /// <summary>Puts <paramref name="value"/> in atomically and gives the flags held before.</summary>
        public BitVector64 InterlockedExchange(ulong value)
            => new BitVector64((ulong)Interlocked.Exchange(ref System.Runtime.CompilerServices.Unsafe.As<ulong, long>(ref _value), (long)value));

        /// <summary>Clears every flag atomically and gives the flags held before.</summary>
        public BitVector64 InterlockedReset() => InterlockedExchange(0UL);

        public static explicit operator BitVector64(ulong value) => new BitVector64(value);

        public static explicit operator ulong(BitVector64 value) => value._value;

        public static BitVector64 operator |(BitVector64 a, BitVector64 b) => new BitVector64(a._value | b._value);

        public static BitVector64 operator &(BitVector64 a, BitVector64 b) => new BitVector64(a._value & b._value);

        public static BitVector64 operator ^(BitVector64 a, BitVector64 b) => new BitVector64(a._value ^ b._value);

        public static BitVector64 operator ~(BitVector64 a) => new BitVector64(~a._value);

        public static bool operator ==(BitVector64 a, BitVector64 b) => a._value == b._value;

        public static bool operator !=(BitVector64 a, BitVector64 b) => a._value != b._value;

        public readonly bool Equals(BitVector64 other) => _value == other._value;

        public override readonly bool Equals(object? obj) => obj is BitVector64 other && Equals(other);

        public override readonly int GetHashCode() => _value.GetHashCode();
    }

    /// <summary>
    /// 256 flags in four 64-bit words.
    /// </summary>
    public struct BitVector256
    {
        private BitVector64 _a, _b, _c, _d;

        public bool this[int index]
        {
            readonly get
            {
                if ((uint)index >= 256u)
                    throw new ArgumentOutOfRangeException(nameof(index));
                // index >> 6 picks the word and index & 63 picks the bit in it, so 130 goes to _c,
                // bit 2. The switch expression reads a copy of the word, which is enough for
                // reading.
                BitVector64 word = (index >> 6) switch { 0 => _a, 1 => _b, 2 => _c, _ => _d };
                return word[index & 63];
            }
            set
            {
                if ((uint)index >= 256u)
                    throw new ArgumentOutOfRangeException(nameof(index));
                // A switch statement is used so that the indexer's set runs on the field itself;
                // setting a bit on a copied word would be lost.
                switch (index >> 6)
                {
                    case 0: _a[index & 63] = value; break;
                    case 1: _b[index & 63] = value; break;
                    case 2: _c[index & 63] = value; break;
                    default: _d[index & 63] = value; break;
                }
            }
        }
    }
}
