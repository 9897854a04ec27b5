using System;
using System.Collections.Generic;
using System.IO;

namespace LorriVo.Core.Runtime
{
    /// <summary>
    /// A temporary file that goes away when it is disposed.
    /// </summary>
    public interface ITempFileInfo : IDisposable
    {
        string Name { get; }

        string FullName { get; }

        Stream Open(FileAccess access, int bufferSize, bool useAsync);
    }

    public static class TempFileInfo
    {
        /// <summary>Names for new temporary files in the system's temporary folder, each one not
        /// taken when it is given; the sequence ends after a hundred tries.</summary>
        public static IEnumerable<string> CreateTempFilenameGenerator()
        {
            string folder = Path.GetTempPath();
            for (int i = 0; i < 100; i++)
            {
                string name = Path.Combine(folder, "lorrivo_" + Guid.NewGuid().ToString("N") + ".tmp");
                if (!File.Exists(name))
                    yield return name;
            }
        }
    }
}
