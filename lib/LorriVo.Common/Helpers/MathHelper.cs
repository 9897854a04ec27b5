/*
 * Integer division helpers and a decimal digit count. CeilDiv rounds up for positive operands: 7
 * and 2 give (7 + 1) / 2 = 4.
 */
namespace LorriVo.Common.Helpers
{
    public static class MathHelper
    {
        public static int CeilDiv(int dividend, int divisor) => (dividend + divisor - 1) / divisor;

        public static uint CeilDiv(uint dividend, uint divisor) => (dividend + divisor - 1) / divisor;

        public static int DivRem(int dividend, int divisor, out int remainder)
        {
            int quotient = dividend / divisor;
            // Division truncates toward zero, so the remainder takes the dividend's sign: -7 and 2
            // give a quotient of -3 and a remainder of -1.
            remainder = dividend - quotient * divisor;
            return quotient;
        }

        /// <summary>The integer part of the base-10 logarithm (0 for 0).</summary>
        public static int Log10(uint value)
        {
            int result = 0;
            // Counts divisions by ten until the value is below ten: 999 gives 2 and 1000 gives 3.
            while (value >= 10)
            {
                value /= 10;
                result++;
            }
            return result;
        }
    }
}
