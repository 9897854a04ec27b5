using System;
using System.IO;
using System.Windows.Forms;

using LorriVo.Windows.Native;
using LorriVo.Windows.Native.ObjectModels;

namespace LorriVo.Windows.NativeHelpers
{
    partial class ShellHelper
    {
        /// <summary>
        /// Builds a shell link that starts this program with <paramref name="arguments"/> and shows
        /// <paramref name="title"/> in the jump list. Returns null if any COM step fails.
        /// </summary>
        public static unsafe ShellLink? CreateShellLink(string arguments, string title)
        {
            ShellLink link = ComObject.CoCreateInstance<ShellLink>(in ShellLink.CLSID_ShellLink, in ShellLink.IID_IShellLink, true);
            if (link is null)
                return null;
            link.SetPath(Application.ExecutablePath);
            link.SetArguments(arguments);
            PropertyStore propertyStore = link.QueryInterface<PropertyStore>(in PropertyStore.IID_IPropertyStore, false);
            if (propertyStore is null)
            {
                link.Dispose();
                return null;
            }
            byte* value = stackalloc byte[128];
            if (Propsys.InitPropVariantFromString(title, value) < 0)
            {
                link.Dispose();
                propertyStore.Dispose();
                return null;
            }
            propertyStore.SetValue(in PKEY_TITLE, value);
            propertyStore.Commit();
            propertyStore.Dispose();
            return link;
        }

        /// <summary>Deletes a file or a folder with all it holds, into the recycle bin when asked
        /// and it can; what cannot be deleted stays.</summary>
        public static void DeletePath(string path, bool sendToRecycleBin)
        {
            try
            {
                if (sendToRecycleBin && Shell32.MoveToRecycleBin(path))
                    return;
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                else if (File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>Deletes everything in <paramref name="directory"/> and keeps the folder itself.</summary>
        public static void TruncateDirectory(string directory, bool sendToRecycleBin)
        {
            foreach (string entry in Directory.GetFileSystemEntries(directory))
                DeletePath(entry, sendToRecycleBin);
        }
    }
}
