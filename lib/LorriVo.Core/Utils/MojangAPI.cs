/*
 * Reads Mojang's version manifest and shares it. The manifest is loaded into an ordered id list
 * plus a dictionary by id, kept as one cached task, and reloaded only after a load fails. The
 * version list and the server download lookup both build on it. The download lookup also fetches
 * the chosen version's own description to find the server jar.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace LorriVo.Core.Utils
{
    /// <summary>
    /// Mojang's version manifest: every Java Edition version, newest first.
    /// </summary>
    public static class MojangAPI
    {
        public const string VersionManifestAddress = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

        public sealed class VersionInfo
        {
            public VersionInfo(string id, string type, string url)
            {
                Id = id;
                Type = type;
                Url = url;
            }

            public string Id { get; }

            /// <summary>"release", "snapshot", "old_beta" or "old_alpha".</summary>
            public string Type { get; }

            /// <summary>Where the version's own description (with its downloads) is.</summary>
            public string Url { get; }
        }

        /// <summary>
        /// The cached load, holding the ids in manifest order and the same versions keyed by id.
        /// </summary>
        private static Task<(List<string> Order, Dictionary<string, VersionInfo> Dictionary)>? _manifest;

        private static Task<(List<string>, Dictionary<string, VersionInfo>)> GetManifestAsync()
        {
            Task<(List<string>, Dictionary<string, VersionInfo>)>? manifest = _manifest;
            // A load still running or already done is reused; only a faulted or canceled one is
            // replaced by a fresh load.
            if (manifest is null || manifest.IsFaulted || manifest.IsCanceled)
                _manifest = manifest = LoadManifestAsync();
            return manifest;
        }

        private static async Task<(List<string>, Dictionary<string, VersionInfo>)> LoadManifestAsync()
        {
            string text = await WTCore.HttpClient.GetStringAsync(VersionManifestAddress).ConfigureAwait(false);
            var order = new List<string>();
            var dictionary = new Dictionary<string, VersionInfo>();
            foreach (JsonNode? node in JsonNode.Parse(text)?["versions"]?.AsArray() ?? new JsonArray())
            {
                string? id = node?["id"]?.GetValue<string>();
                // Entries without an id are skipped and a repeated id keeps its first entry, so
                // the list and the dictionary hold the same ids.
                if (id is null || dictionary.ContainsKey(id))
                    continue;
                order.Add(id);
                // A missing type or url becomes an empty string.
                dictionary.Add(id, new VersionInfo(id, node!["type"]?.GetValue<string>() ?? string.Empty, node["url"]?.GetValue<string>() ?? string.Empty));
            }
            return (order, dictionary);
        }

        public static async Task<Dictionary<string, VersionInfo>> GetVersionDictionaryAsync()
        {
            try
            {
                return (await GetManifestAsync().ConfigureAwait(false)).Item2;
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException || ex is System.Text.Json.JsonException)
            {
                // Network or JSON failures give an empty dictionary, while GetVersionListAsync
                // lets the same failures through to its caller.
                return new Dictionary<string, VersionInfo>();
            }
        }

        /// <summary>Every version id, newest first.</summary>
        public static async Task<IReadOnlyList<string>> GetVersionListAsync() => (await GetManifestAsync().ConfigureAwait(false)).Item1;

        /// <summary>The server jar of <paramref name="version"/>: its address and SHA-1.</summary>
        public static async Task<(string Url, string? Sha1)?> GetServerDownloadAsync(string version)
        {
            // An unknown version, or a manifest that could not be loaded, gives null.
            if (!(await GetVersionDictionaryAsync().ConfigureAwait(false)).TryGetValue(version, out VersionInfo? info))
                return null;
            string text = await WTCore.HttpClient.GetStringAsync(info.Url).ConfigureAwait(false);
            JsonNode? server = JsonNode.Parse(text)?["downloads"]?["server"];
            string? url = server?["url"]?.GetValue<string>();
            if (url is null)
                return null;
            // The hash is null when the description has no sha1.
            return (url, server!["sha1"]?.GetValue<string>());
        }
    }
}
