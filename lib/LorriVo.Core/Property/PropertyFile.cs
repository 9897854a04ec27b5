using System;
using System.IO;
using System.Text;

namespace LorriVo.Core.Property
{
    /// <summary>
    /// Describes the properties a property file should hold: their default values, written when a
    /// file with a descriptor is saved and lacks them.
    /// </summary>
    public interface IPropertyFileDescriptor
    {
        /// <summary>Each property's key and its default value, in the order they are written.</summary>
        (string Key, string Value)[] GetDefaultProperties();
    }

    /// <summary>
    /// A settings file of a server, read when it is made and written back by <see cref="Save"/>.
    /// </summary>
    public abstract class PropertyFile : IDisposable
    {
        private readonly object _syncLock = new object();
        private bool _changed;

        protected PropertyFile(string path)
        {
            FilePath = path;
            Reload();
        }

        public string FilePath { get; }

        public IPropertyFileDescriptor? Descriptor { get; set; }

        protected object SyncLock => _syncLock;

        protected void MarkChanged() => _changed = true;

        /// <summary>Reads the file again; a missing or unreadable file reads as empty.</summary>
        public void Reload()
        {
            lock (_syncLock)
            {
                string? text = null;
                try
                {
                    if (File.Exists(FilePath))
                        text = File.ReadAllText(FilePath, Encoding.UTF8);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                Load(text);
                _changed = false;
            }
        }

        /// <summary>Writes the file when it changed since it was read, or always with
        /// <paramref name="force"/>.</summary>
        public void Save(bool force)
        {
            lock (_syncLock)
            {
                if (!force && !_changed)
                    return;
                string? directory = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(FilePath, Write(), new UTF8Encoding(false));
                _changed = false;
            }
        }

        protected abstract void Load(string? text);

        protected abstract string Write();

        public virtual void Dispose()
        {
        }
    }
}
