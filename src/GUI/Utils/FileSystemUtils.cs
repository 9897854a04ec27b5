/*
 * Path and file-name helpers. They check whether a path is one of the system's special folders,
 * choose where to cut a path longer than 60 characters, and give the invalid file-name characters,
 * minus control characters, as one string built once.
 */
using System;
using System.IO;
using System.Threading;
using LorriVo.Common.Helpers;
using LorriVo.Common.Threading;
using LorriVo.PrivateComLib.Helpers;

namespace LorriVo.Windows.GUI.Utils
{
    internal static class FileSystemUtils
    {
        private const int PathStringLimit = 60;

        /// <summary>
        /// The array of special-folder values is built on first use. Under a race several threads
        /// may build it, but only one result is kept.
        /// </summary>
        private static readonly LazyTiny<Environment.SpecialFolder[]> specialFoldersLazy = new LazyTiny<Environment.SpecialFolder[]>(() => (Environment.SpecialFolder[])Enum.GetValues(typeof(Environment.SpecialFolder)), LazyThreadSafetyMode.PublicationOnly);
        private static readonly string filenameInvalidCharInString = GetFilenameInvalidCharsInStringCore();

        public static bool IsSpecialFolder(string path)
        {
            Environment.SpecialFolder[] specialFolders = specialFoldersLazy.Value;
            for (int i = 0, length = specialFolders.Length; i < length; i++)
            {
                // DoNotVerify returns the path even when the folder does not exist. Folders with
                // no path come back empty and are skipped.
                string fullpath = Environment.GetFolderPath(specialFolders [i], Environment.SpecialFolderOption.DoNotVerify);
                // A relative path of "." from one to the other marks them as the same folder.
                if (!string.IsNullOrEmpty(fullpath) && PathHelper.GetRelativePath(path, fullpath) == ".")
                {
                    return true;
                }
            }
            return false;
        }

        public static int GetPathStringTrimmedStartIndex(string path, char separator)
        {
            int pathLength = path.Length;
            if (pathLength > PathStringLimit)
            {
                // Example with a 100-character path: the cut starts at 40 and moves to the
                // separator SequenceHelper.IndexOf finds from there, say at 75. That would leave
                // 25 characters, below 30, so 40 is returned; a separator at 50 would leave 50 and
                // be used.
                int trimmedStartIndex = pathLength - PathStringLimit;
                int indexOfSeparator = SequenceHelper.IndexOf(path, separator, trimmedStartIndex);
                if (indexOfSeparator > 0)
                {
                    trimmedStartIndex = indexOfSeparator;
                }
                if ((pathLength - trimmedStartIndex) < (PathStringLimit - 30))
                {
                    return pathLength - PathStringLimit;
                }
                return trimmedStartIndex;
            }
            // Paths of 60 characters or fewer are not cut.
            return 0;
        }

        public static string GetFilenameInvalidCharsInString()
        {
            return filenameInvalidCharInString;
        }

        private static unsafe string GetFilenameInvalidCharsInStringCore()
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            int invalidCharsLength = invalidChars.Length;
            int invalidCtrlChars = 0;
            // Control characters are marked with '\0' and counted so the output can be sized
            // exactly. '\0' is itself a control character and is dropped too.
            for (int i = 0; i < invalidCharsLength; i++)
            {
                if (char.IsControl(invalidChars[i]))
                {
                    invalidChars[i] = '\0';
                    ++invalidCtrlChars;
                }
            }
            // The string is allocated at its final length and filled in place through a pinned
            // pointer, skipping the marked slots.
            string newString = StringHelper.AllocateRawString(invalidCharsLength - invalidCtrlChars);
            fixed (char* dstPtr = newString)
            {
                char* current = dstPtr;
                for (int i = 0; i < invalidCharsLength; i++)
                {
                    char value = invalidChars[i];
                    if (value == '\0')
                    {
                        continue;
                    }
                    *(current++) = value;
                }
            }
            return newString;
        }
    }
}
