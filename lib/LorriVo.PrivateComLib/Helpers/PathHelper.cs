/*
 * Works out a relative path by splitting both full paths into folder names and dropping only the
 * leading names they share.
 */
using System;
using System.IO;

namespace LorriVo.PrivateComLib.Helpers
{
    public static class PathHelper
    {
        /// <summary>The path of <paramref name="path"/> relative to the folder
        /// <paramref name="relativeTo"/>; "." when both name the same folder.</summary>
        public static string GetRelativePath(string relativeTo, string path)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string[] from = Path.GetFullPath(relativeTo).TrimEnd(separators).Split(separators);
            string[] to = Path.GetFullPath(path).TrimEnd(separators).Split(separators);
            // Where the separator is a backslash, as on Windows, names match without regard to
            // case; elsewhere they must match exactly.
            StringComparison comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            int common = 0;
            while (common < from.Length && common < to.Length && string.Equals(from[common], to[common], comparison))
                common++;
            // When not even the first name matches, as with two different drive letters, there is
            // no relative form, so the full path is returned.
            if (common == 0)
                return Path.GetFullPath(path);
            // For example, from C:\a\b to C:\a\c\d, two names are shared, giving "..\c\d".
            string[] parts = new string[from.Length - common + to.Length - common];
            int index = 0;
            for (int i = common; i < from.Length; i++)
                parts[index++] = "..";
            for (int i = common; i < to.Length; i++)
                parts[index++] = to[i];
            return parts.Length == 0 ? "." : string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
    }
}
