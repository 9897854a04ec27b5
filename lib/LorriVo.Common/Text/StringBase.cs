/*
 * Holds text in one of three forms and turns any of them back into a .NET string on demand. UTF-16
 * strings are kept as given, Latin-1 text as one byte per character, and UTF-8 bytes are decoded
 * once and the result cached. Create picks Latin-1 only when WTCommon.AllowLatin1StringCompression
 * is set and every character fits in a byte; otherwise it keeps UTF-16. IndexOf, Contains and
 * CopyTo all work on ToString, so each call on a Latin-1 value builds a new string.
 */
using System;
using System.Text;

namespace LorriVo.Common.Text
{
    public enum StringType
    {
        Utf16,
        Utf8,
        Latin1,
    }

    /// <summary>
    /// Text kept in one of several encodings (<see cref="StringType"/>), so that console lines can
    /// stay in the bytes they came in or in one byte a character.
    /// </summary>
    public abstract class StringBase
    {
        /// <summary>
        /// Shared instance returned for any empty input to Create and CreateUtf16String.
        /// </summary>
        public static readonly StringBase Empty = new Utf16StringBase(string.Empty);

        public abstract StringType StringType { get; }

        /// <summary>The number of UTF-16 characters of the text.</summary>
        public abstract int Length { get; }

        public abstract override string ToString();

        public static bool IsNullOrEmpty(StringBase? value) => value is null || value.Length == 0;

        /// <summary>
        /// Needs the full string, so Latin-1 or UTF-8 text is widened or decoded first.
        /// </summary>
        public static bool IsNullOrWhiteSpace(StringBase? value) => value is null || string.IsNullOrWhiteSpace(value.ToString());

        public static StringBase Create(string value)
        {
            if (value.Length == 0)
                return Empty;
            if (WTCommon.AllowLatin1StringCompression)
            {
                // One character above U+00FF, such as '€' (U+20AC), keeps the whole text in
                // UTF-16; 'é' (U+00E9) still fits in a byte.
                foreach (char c in value)
                {
                    if (c > '\u00FF')
                        return new Utf16StringBase(value);
                }
                // Narrowing each char to a byte keeps its value, because the loop above proved
                // that all are at most 0xFF.
                byte[] bytes = new byte[value.Length];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = (byte)value[i];
                return new Latin1StringBase(bytes);
            }
            return new Utf16StringBase(value);
        }

        public static StringBase CreateUtf16String(string value) => value.Length == 0 ? Empty : new Utf16StringBase(value);

        /// <summary>
        /// Copies length bytes starting at ptr + startIndex and reads them as Latin-1, one
        /// character each. Nothing here checks the bounds of that memory.
        /// </summary>
        public static unsafe StringBase CreateLatin1String(byte* ptr, int startIndex, int length)
        {
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++)
                bytes[i] = ptr[startIndex + i];
            return new Latin1StringBase(bytes);
        }

        /// <summary>Wraps UTF-8 bytes; the first <paramref name="length"/> bytes of
        /// <paramref name="buffer"/> are the text, the buffer is kept as it is.</summary>
        public static StringBase CreateUtf8String(byte[] buffer, int length) => new Utf8StringBase(buffer, length);

        public int IndexOf(char value) => ToString().IndexOf(value);

        public bool Contains(string value) => ToString().IndexOf(value, StringComparison.Ordinal) >= 0;

        public bool Contains(StringBase value) => Contains(value.ToString());

        public unsafe void CopyTo(char* destination, int startIndex, int count)
        {
            string text = ToString();
            // Positions count UTF-16 characters of the decoded text, so for UTF-8 text they need
            // not match byte offsets.
            if (startIndex < 0 || count < 0 || startIndex + count > text.Length)
                throw new ArgumentOutOfRangeException(nameof(count));
            for (int i = 0; i < count; i++)
                destination[i] = text[startIndex + i];
        }

        private sealed class Utf16StringBase : StringBase
        {
            private readonly string _value;

            public Utf16StringBase(string value) => _value = value;

            public override StringType StringType => StringType.Utf16;

            public override int Length => _value.Length;

            public override string ToString() => _value;
        }

        private sealed class Latin1StringBase : StringBase
        {
            private readonly byte[] _bytes;

            public Latin1StringBase(byte[] bytes) => _bytes = bytes;

            public override StringType StringType => StringType.Latin1;

            public override int Length => _bytes.Length;

            public override unsafe string ToString()
            {
                if (_bytes.Length == 0)
                    return string.Empty;
                // Allocates the string, then fills it through a pinned pointer, widening each byte
                // to the char of the same value.
                string result = new string('\0', _bytes.Length);
                fixed (char* ptr = result)
                {
                    for (int i = 0; i < _bytes.Length; i++)
                        ptr[i] = (char)_bytes[i];
                }
                return result;
            }
        }

        private sealed class Utf8StringBase : StringBase, IPinnableReference<byte>
        {
            private readonly byte[] _buffer;
            private readonly int _byteLength;
            private string? _decoded;

            public Utf8StringBase(byte[] buffer, int length)
            {
                if ((uint)length > (uint)buffer.Length)
                    throw new ArgumentOutOfRangeException(nameof(length));
                _buffer = buffer;
                _byteLength = length;
            }

            public override StringType StringType => StringType.Utf8;

            /// <summary>
            /// Decodes the bytes first, so this counts UTF-16 characters, not bytes: the two bytes
            /// of 'é' give 1.
            /// </summary>
            public override int Length => ToString().Length;

            /// <summary>
            /// Decodes only the first _byteLength bytes on first use and reuses that string
            /// afterwards.
            /// </summary>
            public override string ToString() => _decoded ??= Encoding.UTF8.GetString(_buffer, 0, _byteLength);

            public ref byte GetPinnableReference() => ref _buffer[0];

            /// <summary>
            /// Reports the whole buffer's length, which can be more than the text's byte count.
            /// </summary>
            public nuint GetPinnedLength() => (nuint)_buffer.Length;
        }
    }
}
