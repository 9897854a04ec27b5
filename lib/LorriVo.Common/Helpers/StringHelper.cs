/*
 * Covers string joining, prefix tests, blank checks and path comparison, with most methods passing
 * straight to string. AllocateRawString gives a zero-filled string for callers that write its
 * characters themselves, or an empty string when the length is zero or negative.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LorriVo.Common.Helpers
{
    public static class StringHelper
    {
        public static string ConcatString(string? a, string? b) => string.Concat(a, b);

        public static string ConcatString(string? a, string? b, string? c) => string.Concat(a, b, c);

        public static string ConcatString(params string?[] values) => string.Concat(values);

        public static bool IsNullOrWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// The test is ordinal, so it ignores culture and compares characters exactly.
        /// </summary>
        public static bool StartsWith(string value, string prefix) => value.StartsWith(prefix, StringComparison.Ordinal);

        /// <summary>A string of <paramref name="length"/> characters whose content the caller writes.</summary>
        public static string AllocateRawString(int length) => length <= 0 ? string.Empty : new string('\0', length);

        /// <summary>Joins the values that <paramref name="filter"/> accepts.</summary>
        public static string FilteredJoin(char separator, Predicate<string> filter, IEnumerable<string> values)
        {
            StringBuilder builder = new StringBuilder();
            bool first = true;
            foreach (string value in values)
            {
                if (!filter(value))
                    continue;
                // The separator goes only between accepted values. With ',' and a filter that
                // drops empty strings, the values a, empty and b give "a,b".
                if (!first)
                    builder.Append(separator);
                builder.Append(value);
                first = false;
            }
            return builder.ToString();
        }

        /// <summary>Whether two paths name the same place, after making them full and dropping
        /// trailing separators.</summary>
        public static bool SafePathEquals(string? a, string? b)
        {
            // Two nulls are equal and one null never equals a path, and this is settled before
            // GetFullPath ever sees a null.
            if (a is null || b is null)
                return a is null && b is null;
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // GetFullPath resolves relative paths against the current directory and collapses .
            // and .. segments, so "dir/../x" and "x" compare equal.
            a = Path.GetFullPath(a).TrimEnd(separators);
            b = Path.GetFullPath(b).TrimEnd(separators);
            // A backslash separator means paths compare case-insensitively, so C:\Data\ and
            // c:\data match. Where the separator is not a backslash, case matters.
            return string.Equals(a, b, Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
    }
}
