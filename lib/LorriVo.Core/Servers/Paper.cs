/*
 * Installs Paper from the PaperMC v2 API and tracks which build is installed. The install task
 * queries the version's builds endpoint, takes the last build listed, and hands its download
 * address and SHA-256 to the shared jar download. The build number is held in a local until the
 * task finishes, then copied to _build. SaveServerCore writes _build under "build" and
 * LoadServerCore reads it back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LorriVo.Core.Property;
using LorriVo.Core.Servers;
using LorriVo.Core.Software;

namespace LorriVo.Core
{
    /// <summary>
    /// Paper, from the PaperMC downloads service (its v2 API).
    /// </summary>
    public sealed class Paper : JavaEditionServerBase
    {
        public const string ApiAddress = "https://api.papermc.io/v2/projects/paper";

        public static ISoftwareContext Software { get; } = new SoftwareContext();

        private YamlPropertyFile? _spigotYml;

        public YamlPropertyFile SpigotYMLFile => _spigotYml ??= new YamlPropertyFile(Path.Combine(ServerDirectory, "spigot.yml"));

        protected override string GetJarFileName() => "paper.jar";

        /// <summary>The Paper build installed, kept under "build" in the server's info file; 0
        /// when it is not known.</summary>
        private int _build;

        /// <summary>
        /// For example, "1.20.4" with build 196 reads "1.20.4-196"; with no known build it reads
        /// just "1.20.4".
        /// </summary>
        public override string GetReadableVersion() => _build > 0 ? $"{ServerVersion}-{_build}" : ServerVersion;

        protected override bool LoadServerCore(JsonPropertyFile info)
        {
            // A missing key or a node that is not a value leaves 0, the "not known" value.
            _build = (info["build"] as JsonValue)?.GetValue<int>() ?? 0;
            return true;
        }

        /// <summary>
        /// 0 is written as a JSON null rather than a number, and it reads back as 0.
        /// </summary>
        protected override void SaveServerCore(JsonPropertyFile info) => info["build"] = _build > 0 ? JsonValue.Create(_build) : null;

        public override InstallTask? GenerateInstallServerTask(string version)
        {
            int installing = 0;
            InstallTask task = CreateDownloadJarTask(version, async _ =>
            {
                JsonNode? builds = JsonNode.Parse(await WTCore.HttpClient.GetStringAsync($"{ApiAddress}/versions/{version}/builds").ConfigureAwait(false))?["builds"];
                JsonNode? latest = builds?.AsArray().LastOrDefault();
                JsonNode? application = latest?["downloads"]?["application"];
                string? name = application?["name"]?.GetValue<string>();
                if (name is null)
                    return null;
                // The build is the last entry of the service's builds array; for example, build
                // 196 of 1.20.4 gives .../versions/1.20.4/builds/196/downloads/ followed by the
                // file name.
                int build = installing = latest!["build"]!.GetValue<int>();
                return ($"{ApiAddress}/versions/{version}/builds/{build}/downloads/{name}", application!["sha256"]?.GetValue<string>());
            });
            // Subscribed before the caller's own handlers, so the build is recorded when they save the server.
            task.InstallFinished += (_, _) => _build = installing;
            return task;
        }

        private sealed class SoftwareContext : SoftwareContextBase<Paper>
        {
            public SoftwareContext() : base("paper")
            {
            }

            protected override async Task<IReadOnlyList<string>> LoadSoftwareVersionsAsync()
            {
                JsonNode? versions = (await GetJsonAsync(ApiAddress).ConfigureAwait(false))?["versions"];
                // Reverses the service's order to give the newest-first list ISoftwareContext
                // promises; a missing "versions" node gives an empty list.
                return (versions?.AsArray() ?? new JsonArray()).Select(node => node!.GetValue<string>()).Reverse().ToArray();
            }
        }
    }
}
