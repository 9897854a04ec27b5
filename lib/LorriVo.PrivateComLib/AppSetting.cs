using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorriVo.Common.Helpers;

namespace LorriVo.PrivateComLib
{
    /// <summary>
    /// The program's settings file (setting.json): a tree of values read by dotted keys such as
    /// "userProfile.UILanguage". The file stays open while the program runs, which is how a second
    /// start finds the running one.
    /// </summary>
    public sealed class AppSetting
    {
        private readonly object _syncLock = new object();
        private readonly FileStream _stream;
        private readonly JsonObject _root;

        public static AppSetting? Current { get; private set; }

        private AppSetting(FileStream stream, JsonObject root)
        {
            _stream = stream;
            _root = root;
        }

        /// <summary>Opens (or creates) the settings file at <paramref name="path"/> and makes it
        /// <see cref="Current"/>; content that is not a JSON object reads as empty.</summary>
        public static AppSetting Initialize(string path)
        {
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            JsonObject? root = null;
            try
            {
                string text = new StreamReader(stream, Encoding.UTF8, true, 4096, true).ReadToEnd();
                if (!string.IsNullOrWhiteSpace(text))
                    root = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
            }
            AppSetting setting = new AppSetting(stream, root ?? new JsonObject());
            Current = setting;
            return setting;
        }

        /// <summary>The node at <paramref name="key"/>, or null; setting null removes it, and
        /// setting a key makes the objects on its way.</summary>
        public JsonNode? this[string key]
        {
            get
            {
                lock (_syncLock)
                    return JsonTreeHelper.GetNode(_root, key);
            }
            set
            {
                lock (_syncLock)
                {
                    JsonTreeHelper.SetNode(_root, key, value);
                }
            }
        }

        /// <summary>Writes the settings to the file.</summary>
        public void SaveSetting()
        {
            lock (_syncLock)
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(JsonTreeHelper.ToIndentedJsonString(_root));
                _stream.Position = 0;
                _stream.SetLength(0);
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush(true);
            }
        }
    }

    /// <summary>
    /// Options of the private common package.
    /// </summary>
    public static class WTCommonPrivate
    {
        /// <summary>When set, the message engine leaves the prefix (such as "[Server thread/INFO]")
        /// out of a processed message's text.</summary>
        public static bool CutExtraStringInMessageEngine { get; set; }
    }
}
