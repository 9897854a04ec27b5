/*
 * Square-root constants in double form, with float copies.
 */
using static System.Math;

namespace LorriVo.Windows
{
    partial class Constants
    {
        /// <summary>
        /// These hold the square roots of 1/2, 3/4 and 1/3.
        /// </summary>
        public const double SquareRoot1Over2 = 0.7071067811865476D;
        public const double SquareRoot3Over4 = 0.866025403784439D;
        public const double SquareRoot1Over3 = 0.577350269189626D;

        /// <summary>
        /// The float copies are cast at compile time and keep only about seven significant digits.
        /// </summary>
        public const float SquareRoot1Over2_Single = (float)SquareRoot1Over2;
        public const float SquareRoot3Over4_Single = (float)SquareRoot3Over4;
        public const float SquareRoot1Over3_Single = (float)SquareRoot1Over3;
    }
}
