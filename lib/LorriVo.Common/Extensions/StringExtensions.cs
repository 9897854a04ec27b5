using System;

namespace LorriVo.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>Whether <paramref name="value"/> holds any of <paramref name="chars"/>.</summary>
        public static bool Contains(this string value, char[] chars) => value.IndexOfAny(chars) >= 0;

        /// <summary>Splits at each <paramref name="separator"/>.</summary>
        public static string[] Split(this string value, char separator, StringSplitOptions options) => value.Split(new[] { separator }, options);

        /// <summary>Lower-cases the ASCII letters A to Z and leaves every other character as it is.</summary>
        public static unsafe string ToLowerAscii(this string value)
        {
            int i = 0;
            for (; i < value.Length; i++)
            {
                char c = value[i];
                if (c >= 'A' && c <= 'Z')
                    break;
            }
            if (i == value.Length)
                return value;
            string result = new string('\0', value.Length);
            fixed (char* ptr = result)
            {
                for (int j = 0; j < value.Length; j++)
                {
                    char c = value[j];
                    ptr[j] = c >= 'A' && c <= 'Z' ? (char)(c + 32) : c;
                }
            }
            return result;
        }

        public static bool EndsWith(this string value, char character) => value.Length > 0 && value[value.Length - 1] == character;
    }
}
