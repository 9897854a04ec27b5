/*
 * Gives the smaller of two ints as an extension, so 5.Min(3) gives 3.
 */
namespace LorriVo.Common.Extensions
{
    public static class NumberExtensions
    {
        public static int Min(this int value, int other) => value < other ? value : other;
    }
}
