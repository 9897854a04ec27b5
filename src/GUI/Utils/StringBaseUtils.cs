/*
 * Replaces a UTF-8 string with a UTF-16 copy when its pinned buffer is more than twice the size
 * the text needs; otherwise it returns the source unchanged with false.
 */
using System;
using System.Runtime.CompilerServices;
using LorriVo.Common;
using LorriVo.Common.Text;

namespace LorriVo.Windows.GUI.Utils
{
    static class StringBaseUtils
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryCompressUtf8StringForLogView(StringBase source, out StringBase result)
        {
            if (source.StringType == StringType.Utf8 && source is IPinnableReference<byte> pinnableReference)
            {
                int length = source.Length;
                // A negative length clamps to 0 before adding 1. For example, length 10 with a
                // pinned length of 30 gives 22 < 31, so the string is converted.
                nuint opLength = ((nuint)((~(length >> 31)) & length)) + 1;
                nuint bufferCapacity = ((nuint)pinnableReference.GetPinnedLength() + 1);
                if (opLength * 2 < bufferCapacity)
                {
                    result = StringBase.CreateUtf16String(source.ToString());
                    return true;
                }
            }
            result = source;
            return false;
        }
    }
}
