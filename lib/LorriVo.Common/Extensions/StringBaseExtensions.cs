using System;
using LorriVo.Common.Text;

namespace LorriVo.Common.Extensions
{
    public static class StringBaseExtensions
    {
        /// <summary>Makes a Latin-1 string of ASCII bytes (for example a <c>"INFO"u8</c> literal).</summary>
        public static unsafe StringBase CreateAsciiString(ReadOnlySpan<byte> ascii)
        {
            fixed (byte* ptr = ascii)
                return StringBase.CreateLatin1String(ptr, 0, ascii.Length);
        }
    }
}
