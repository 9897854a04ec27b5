/*
 * Holds application-wide settings, shared window message ids, the icon and per-thread random
 * generators as static members, plus two helpers. AddPathToRecentJavaPaths keeps a fixed ten-entry
 * list of recently used Java paths. UpgradeOldServerInfo converts an older key=value server info
 * file into a server_info.json file in the same directory. It renames known keys, turns memory
 * settings into JVM options and nests dotted keys as JSON objects.
 */
using LorriVo.PrivateComLib.Localization;
using LorriVo.Common.Collections;
using LorriVo.Common.Extensions;
using LorriVo.Windows.Native;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using LorriVo.Windows.Properties;

namespace LorriVo.Windows.GUI.Utils
{
    static class StaticResources
    {
        /// <summary>
        /// Starts at the tick count and is incremented atomically for each new thread's generator.
        /// </summary>
        private static int _randomSeed = Environment.TickCount;

        /// <summary>
        /// Random is not meant for concurrent use, so each thread lazily gets its own. Each is
        /// seeded with a distinct increment, so threads starting at the same tick still differ.
        /// </summary>
        public static ThreadLocal<Random> threadLocalRandom = new ThreadLocal<Random>(() => new Random(Interlocked.Increment(ref _randomSeed)));

        public static int serverConsoleMaxHistoryCount;
        public static bool showVanillaUnstableVersion;
        public static bool showOldForgeVersion;
        public static bool showOldNeoForgeVersion;
        public static bool showFabricLoaderVersions;
        public static bool showQuiltLoaderVersions;

        public static bool enableServerPropertiesGenerating;
        public static bool clearServerConsoleMessageWhenRestart;
        public static bool autoRestartWhenShutdownFromServer;
        public static bool showPlayerListInServerConsole;
        public static GUI.Controls.LogView.ScrollBehaviors serverConsoleScrollingBehavior;

        /// <summary>
        /// RegisterWindowMessageW returns the same message number to every process that registers
        /// the same name, so these ids can be exchanged between separate processes.
        /// </summary>
        public static readonly int WT_SHOW = User32.RegisterWindowMessageW("WT_SHOW");
        public static readonly int WT_RESTARTSERVER = User32.RegisterWindowMessageW("WT_RESTARTSERVER");
        public static readonly int WT_STARTSERVER = User32.RegisterWindowMessageW("WT_STARTSERVER");
        public static readonly int WT_STOPALLSERVER = User32.RegisterWindowMessageW("WT_STOPALLSERVER");

        public static IntPtr jobHandle;

        public static bool firstTimeChooseSendServerFileToRecycleBin;
        public static bool firstTimeChooseSendTaskFileToRecycleBin;

        public static bool enableClearType;

        public static bool terminateAllActiveServersWhenCrash;

        public static bool enableServerConsoleStringCompress;

        public static bool isDefaultTheme;
        public static bool isDefaultMaterial;

        public static Icon appIcon = Resources.appIcon;

        public static string recentChoosedPath;
        /// <summary>
        /// Ten slots filled from index 0. Blank or null slots come only after the used ones as long
        /// as only AddPathToRecentJavaPaths changes this array.
        /// </summary>
        public static string[] recentJavaPaths = new string[10];

        public static void AddPathToRecentJavaPaths(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            // The new path and the stored entries are compared as full paths, ignoring case.
            path = Path.GetFullPath(path);
            string[] recentJavaPaths = StaticResources.recentJavaPaths;
            int i = 0;
            for (; i < 10; i++)
            {
                string item = recentJavaPaths[i];
                // The path goes into the first free slot. An existing equal entry leaves the array
                // unchanged and is not moved.
                if (string.IsNullOrWhiteSpace(item))
                {
                    recentJavaPaths[i] = path;
                    break;
                }
                else if (string.Equals(Path.GetFullPath(item), path, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
            // i reaches 10 only when all slots are filled and none matched. The oldest entry at 0
            // is dropped, the rest shift down, and the new path goes to slot 9.
            if (i == 10)
            {
                i = 0;
                for (; i < 9; i++)
                {
                    recentJavaPaths[i] = recentJavaPaths[i + 1];
                }
                recentJavaPaths[9] = path;
            }
        }

        public static void UpgradeOldServerInfo(string fileName)
        {
            // Combining with "..\" and resolving puts the new file next to the old one, so
            // C:\s\old.txt gives C:\s\server_info.json. An existing target is truncated; otherwise
            // CreateNew creates it.
            string newInfoFile = Path.GetFullPath(Path.Combine(fileName, @"..\server_info.json"));
            using FileStream fileStreamOld = File.OpenRead(fileName);
            using FileStream fileStreamNew = File.Open(newInfoFile, File.Exists(newInfoFile) ? FileMode.Truncate : FileMode.CreateNew);
            using StreamReader reader = new StreamReader(fileStreamOld);
            using StreamWriter writer = new StreamWriter(fileStreamNew);
            Dictionary<string, object> newInfoDictionary = new Dictionary<string, object>();
            while (!reader.EndOfStream)
            {
                // Splitting into at most two parts keeps any '=' inside the value. Lines without
                // '=', or with an empty key or value, yield fewer than two parts and are skipped.
                string[] pair = reader.ReadLine().Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (pair.Length != 2)
                {
                    continue;
                }
                string key = pair[0];
                string value = pair[1];
                switch (key)
                {
                    case "server-version":
                        // server-version only fills version if none is set, while
                        // vanilla-build-version always overwrites it, so the latter wins in either
                        // order.
                        if (newInfoDictionary.ContainsKey("version"))
                        {
                            break;
                        }
                        newInfoDictionary.Add("version", value);
                        break;
                    case "server-version-type":
                        // Types are matched lower-cased, and unknown types keep their lower-cased
                        // name.
                        string newValue = value.ToLower() switch
                        {
                            "vanilla" => "javaDedicated",
                            "spigot_git" => "spigot",
                            "vanillabedrock" => "bedrockDedicated",
                            var temp => temp,
                        };
                        newInfoDictionary["software"] = newValue;
                        break;
                    case "server-memory-min":
                        // A zero size means no setting and adds no option.
                        if (value == "0")
                        {
                            break;
                        }
                        // Each memory line appends its option to java.preArgs in file order,
                        // space-separated, reading the value as mebibytes. For example, min 512
                        // followed by max 2048 gives "-Xms512M -Xmx2048M".
                        newInfoDictionary.TryGetValue("java.preArgs", out object existingPreArgs1);
                        string preArgs1 = existingPreArgs1 as string ?? string.Empty;
                        if (string.IsNullOrEmpty(preArgs1))
                        {
                            newInfoDictionary["java.preArgs"] = "-Xms" + value + "M";
                        }
                        else
                        {
                            newInfoDictionary["java.preArgs"] = preArgs1 + " -Xms" + value + "M";
                        }
                        break;
                    case "server-memory-max":
                        if (value == "0")
                        {
                            break;
                        }
                        newInfoDictionary.TryGetValue("java.preArgs", out object existingPreArgs2);
                        string preArgs2 = existingPreArgs2 as string ?? string.Empty;
                        if (string.IsNullOrEmpty(preArgs2))
                        {
                            newInfoDictionary["java.preArgs"] = "-Xmx" + value + "M";
                        }
                        else
                        {
                            newInfoDictionary["java.preArgs"] = preArgs2 + " -Xmx" + value + "M";
                        }
                        break;
                    case "vanilla-build-version":
                        newInfoDictionary["version"] = value;
                        break;
                    case "paper-build-version":
                    case "spigot-build-version":
                        // A build number that does not parse as an integer is dropped.
                        if (!int.TryParse(value, out int buildVersion))
                        {
                            break;
                        }
                        newInfoDictionary["build"] = buildVersion;
                        break;
                    case "forge-build-version":
                        newInfoDictionary["forge-version"] = value;
                        break;
                    default:
                        // Unknown keys end up inside a non_convert object once the keys are
                        // nested.
                        newInfoDictionary["non_convert." + key] = value;
                        break;
                }
            }
            // The old file is closed before the JSON is built and written.
            reader.Close();
            // name is taken from the directory that contains the old file.
            JsonObject root = new JsonObject { { "name", Directory.GetParent(fileName).Name } };
            foreach (KeyValuePair<string, object> pair in newInfoDictionary)
            {
                // Dotted keys become nested objects, so "java.preArgs" is written as
                // {"java":{"preArgs":...}}.
                string[] properties = pair.Key.Split('.', StringSplitOptions.RemoveEmptyEntries);
                object value = pair.Value;
                JsonObject handlingObject = root;
                IEnumerator<string> enumerator = ((IEnumerable<string>)properties).GetEnumerator();
                enumerator.MoveNext();
                while (true)
                {
                    // The last segment becomes the value. Earlier segments reuse an existing child
                    // object or create a new one before descending.
                    string property = enumerator.Current.ToString();
                    if (!enumerator.MoveNext())
                    {
                        handlingObject.Add(property, JsonValue.Create(value));
                        break;
                    }
                    else if (handlingObject.TryGetPropertyValue(property, out JsonNode existingNode) && existingNode is JsonObject existingObject)
                    {
                        handlingObject = existingObject;
                    }
                    else
                    {
                        JsonObject @object = handlingObject;
                        @object.Add(property, handlingObject = new JsonObject());
                    }
                }
            }
            writer.Write(root.ToJsonString());
            writer.Flush();
            writer.Close();
        }
    }
}
