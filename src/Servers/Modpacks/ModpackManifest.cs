using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;

namespace LorriVo.Windows.Servers.Modpacks
{
    /// <summary>
    /// What a modpack file holds: the Minecraft version and mod loader it runs on, the mods to
    /// download, and the folders whose files are copied into the server as they are. Reads a
    /// Modrinth pack (.mrpack, with modrinth.index.json) or a CurseForge pack (manifest.json).
    /// </summary>
    internal sealed class ModpackManifest
    {
        /// <summary>A mod to download: where it goes (relative to the server's folder) and where
        /// from, by address or by CurseForge project and file id.</summary>
        internal sealed class ModFile
        {
            public string Path { get; set; }

            public string[] Urls { get; set; } = Array.Empty<string>();

            public string Sha1 { get; set; }

            public long ProjectId { get; set; }

            public long FileId { get; set; }
        }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public string MinecraftVersion { get; private set; }

        /// <summary>"forge", "neoforge", "fabric", "quilt", or null for none.</summary>
        public string Loader { get; private set; }

        public string LoaderVersion { get; private set; }

        public List<ModFile> Files { get; } = new List<ModFile>();

        /// <summary>The folders of the pack whose content is copied into the server, in order.</summary>
        public List<string> OverrideFolders { get; } = new List<string>();

        /// <summary>Reads the manifest of the pack at <paramref name="path"/>; null when it is no modpack.</summary>
        public static ModpackManifest Read(string path)
        {
            using ZipArchive zip = ZipFile.OpenRead(path);
            ZipArchiveEntry modrinth = zip.GetEntry("modrinth.index.json");
            if (modrinth is not null)
                return ReadModrinth(ReadJson(modrinth));
            ZipArchiveEntry curseForge = zip.GetEntry("manifest.json");
            if (curseForge is not null)
                return ReadCurseForge(ReadJson(curseForge));
            return null;
        }

        private static JsonNode ReadJson(ZipArchiveEntry entry)
        {
            using Stream stream = entry.Open();
            return JsonNode.Parse(stream);
        }

        private static ModpackManifest ReadModrinth(JsonNode root)
        {
            var manifest = new ModpackManifest
            {
                Name = root?["name"]?.GetValue<string>(),
                Version = root?["versionId"]?.GetValue<string>(),
            };
            if (root?["dependencies"] is JsonObject dependencies)
            {
                foreach (var pair in dependencies)
                {
                    string value = pair.Value?.GetValue<string>();
                    switch (pair.Key)
                    {
                        case "minecraft":
                            manifest.MinecraftVersion = value;
                            break;
                        case "forge":
                        case "neoforge":
                            manifest.Loader = pair.Key;
                            manifest.LoaderVersion = value;
                            break;
                        case "fabric-loader":
                            manifest.Loader = "fabric";
                            manifest.LoaderVersion = value;
                            break;
                        case "quilt-loader":
                            manifest.Loader = "quilt";
                            manifest.LoaderVersion = value;
                            break;
                    }
                }
            }
            foreach (JsonNode file in root?["files"]?.AsArray() ?? new JsonArray())
            {
                // Files the pack marks as unsupported on servers are left out.
                if (file?["env"]?["server"]?.GetValue<string>() == "unsupported")
                    continue;
                manifest.Files.Add(new ModFile
                {
                    Path = file["path"]?.GetValue<string>(),
                    Urls = file["downloads"]?.AsArray().Select(url => url.GetValue<string>()).ToArray() ?? Array.Empty<string>(),
                    Sha1 = file["hashes"]?["sha1"]?.GetValue<string>(),
                });
            }
            manifest.OverrideFolders.Add("overrides");
            manifest.OverrideFolders.Add("server-overrides");
            return manifest;
        }

        private static ModpackManifest ReadCurseForge(JsonNode root)
        {
            var manifest = new ModpackManifest
            {
                Name = root?["name"]?.GetValue<string>(),
                Version = root?["version"]?.GetValue<string>(),
                MinecraftVersion = root?["minecraft"]?["version"]?.GetValue<string>(),
            };
            JsonNode loader = root?["minecraft"]?["modLoaders"]?.AsArray().FirstOrDefault(node => node?["primary"]?.GetValue<bool>() == true)
                ?? root?["minecraft"]?["modLoaders"]?.AsArray().FirstOrDefault();
            string loaderId = loader?["id"]?.GetValue<string>();
            int dash = loaderId?.IndexOf('-') ?? -1;
            if (dash > 0)
            {
                manifest.Loader = loaderId.Substring(0, dash);
                manifest.LoaderVersion = loaderId.Substring(dash + 1);
            }
            foreach (JsonNode file in root?["files"]?.AsArray() ?? new JsonArray())
            {
                if (file?["required"]?.GetValue<bool>() == false)
                    continue;
                manifest.Files.Add(new ModFile
                {
                    ProjectId = file["projectID"]?.GetValue<long>() ?? 0,
                    FileId = file["fileID"]?.GetValue<long>() ?? 0,
                });
            }
            manifest.OverrideFolders.Add(root?["overrides"]?.GetValue<string>() ?? "overrides");
            return manifest;
        }
    }
}
