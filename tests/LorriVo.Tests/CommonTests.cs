/*
 * Unit tests for small shared building blocks: a fixed-capacity list that drops its oldest items,
 * 64- and 256-bit flag vectors, a string builder that starts in a caller-supplied stack buffer,
 * and the shrinking of UTF-8 log lines held in oversized byte arrays. Each test builds its own
 * objects and checks them with xUnit assertions, so the tests share no state and can run in any
 * order.
 */
using System.Text;
using LorriVo.Common.Structures;
using LorriVo.Common.Text;
using LorriVo.Windows.Collections;
using LorriVo.Windows.Extensions;
using LorriVo.Windows.GUI.Utils;
using Xunit;

namespace LorriVo.Tests
{
    public class CommonTests
    {
        [Fact]
        public void LimitedBigListDropsOldestAndSearchesAcrossTheWrap()
        {
            // Capacity 5 with seven adds: 10 and 20 are pushed out, leaving 30 to 70, and
            // IsHitLimit reports that the limit was reached.
            var list = new LimitedBigList<int>(5);
            foreach (int value in new[] { 10, 20, 30, 40, 50, 60, 70 })
                list.Add(value);
            Assert.True(list.IsHitLimit());
            Assert.Equal(new[] { 30, 40, 50, 60, 70 }, list);
            Assert.Equal(30, list[0]);
            // Indexes count from the oldest kept item, even though the storage has wrapped.
            // Traced: 60 is at index 3; for 35 the next greater or equal value is 40 at index 1;
            // for 65 the next less or equal value is 60 at index 3; 5 is below every item, so -1.
            Assert.Equal(3, list.BinarySearch(60));
            Assert.Equal(1, list.BinarySearchForNextGreaterOrEquals(35));
            Assert.Equal(3, list.BinarySearchForNextLessOrEquals(65));
            Assert.Equal(-1, list.BinarySearchForNextLessOrEquals(5));
            // The expected result shows the arguments as value, start index and count: 0 is
            // written over the two items from index 3.
            list.Fill(0, 3, 2);
            Assert.Equal(new[] { 30, 40, 50, 0, 0 }, list);
        }

        [Fact]
        public void BitVector64FlagsAndInterlockedChanges()
        {
            BitVector64 status = default, changed = default;
            status[5] = true;
            BitVector64 next = default;
            next[5] = true;
            next[63] = true;
            // XOR keeps only the bits that differ: bit 5 is set in both vectors and drops out,
            // while bit 63 is set only in next and survives.
            changed |= next ^ status;
            Assert.False(changed[5]);
            Assert.True(changed[63]);
            // InterlockedSet returns the bit's previous value, so the first call gives false and
            // the repeat gives true.
            Assert.False(status.InterlockedSet(2, true));
            Assert.True(status.InterlockedSet(2, true));
            // InterlockedReset returns the bits held before it cleared them (bits 5 and 2) and
            // leaves the vector at default.
            Assert.True((ulong)status.InterlockedReset() == ((1UL << 5) | (1UL << 2)));
            Assert.Equal(default, status);
            var wide = new BitVector256();
            // Index 200 lies beyond 64 bits, so this checks that the wide vector addresses bits
            // past the first word.
            wide[200] = true;
            Assert.True(wide[200]);
            Assert.False(wide[8]);
        }

        [Fact]
        public unsafe void StringBuilderTinyMovesPastItsStackBuffer()
        {
            StringBuilderTiny builder = default;
            // The buffer holds only 4 chars, which "-Xmx" fills exactly, so every later append
            // must grow past the stack memory while keeping the text.
            char* buffer = stackalloc char[4];
            builder.SetStartPointer(buffer, 4);
            builder.Append("-Xmx");
            builder.Append(' ');
            // This appends "2G", "-Xms1G" and a space; RemoveLast drops that trailing space before
            // the formatted " 1/2" is added.
            builder.Append("2G", "-Xms1G", ' ');
            builder.RemoveLast();
            builder.AppendFormat(" {0}/{1}", 1, 2);
            Assert.Equal("-Xmx 2G-Xms1G 1/2", builder.ToString());
            // "-Xmx " is 5 chars long, so the 2 chars starting at index 5 are "2G".
            Assert.Equal("2G", builder.ToString(5, 2));
            builder.Dispose();
        }

        [Fact]
        public void Utf8LineInAnOversizedBufferIsCompressed()
        {
            // The 15 bytes of "[12:00:00] Done" sit in a 4096-byte array, and compression is
            // expected to succeed with a UTF-16 copy of the same text; an array of exactly the
            // text's length is expected to fail and keep the UTF-8 string.
            byte[] big = new byte[4096];
            int length = Encoding.UTF8.GetBytes("[12:00:00] Done", 0, 15, big, 0);
            Assert.True(StringBaseUtils.TryCompressUtf8StringForLogView(StringBase.CreateUtf8String(big, length), out StringBase result));
            Assert.Equal(StringType.Utf16, result.StringType);
            Assert.Equal("[12:00:00] Done", result.ToString());
            byte[] full = Encoding.UTF8.GetBytes("[12:00:00] Done");
            Assert.False(StringBaseUtils.TryCompressUtf8StringForLogView(StringBase.CreateUtf8String(full, full.Length), out result));
            Assert.Equal(StringType.Utf8, result.StringType);
        }
    }
}
