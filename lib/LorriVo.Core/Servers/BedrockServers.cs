/*
 * Describes two Bedrock servers, each pairing a Server subclass with a private SoftwareContext
 * that lists installable versions. The native server asks the download links service for this
 * platform's archive URL and reads the version out of the archive name. Its install task downloads
 * that archive and unzips it over the server folder, keeping existing settings files, and its
 * start command runs the extracted binary directly. The Java server builds the jar URL from a
 * Maven version, checks the download against the published SHA-1, and starts the jar through the
 * Java runtime environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LorriVo.Core.Property;
using LorriVo.Core.Runtime;
using LorriVo.Core.Software;

namespace LorriVo.Core
{
    /// <summary>
    /// Mojang's Bedrock Edition server, from the download links service; only its newest version
    /// can be had. An update keeps the server's settings and world.
    /// </summary>
    public sealed class BedrockDedicated : Server
    {
        public const string DownloadLinksAddress = "https://net-secondary.web.minecraft-services.net/api/v1.0/download/links";

        public static ISoftwareContext Software { get; } = new SoftwareContext();

        /// <summary>
        /// Archive entries with exactly these names are not overwritten when the file already
        /// exists, so an update keeps the server's own settings, permissions and allow lists;
        /// entries in subfolders never match because FullName carries their path.
        /// </summary>
        private static readonly string[] KeptFiles = { "server.properties", "permissions.json", "allowlist.json", "whitelist.json" };

        /// <summary>
        /// Decides both the download type asked for and the binary name, so the downloaded archive
        /// and the start command agree on the platform.
        /// </summary>
        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        private JavaPropertyFile? _serverProperties;

        /// <summary>
        /// The property file object is made on the first call and reused on later calls.
        /// </summary>
        public override PropertyFile[] GetServerPropertyFiles()
            => new PropertyFile[] { _serverProperties ??= new JavaPropertyFile(Path.Combine(ServerDirectory, "server.properties")) };

        protected override (string FileName, string Arguments)? GetStartCommand(RuntimeEnvironment environment)
            => (Path.Combine(ServerDirectory, IsWindows ? "bedrock_server.exe" : "bedrock_server"), string.Empty);

        private static async Task<string?> GetDownloadUrlAsync()
        {
            // Reads result.links from the JSON; a missing part anywhere along that path gives null
            // rather than throwing.
            JsonNode? links = JsonNode.Parse(await WTCore.HttpClient.GetStringAsync(DownloadLinksAddress).ConfigureAwait(false))?["result"]?["links"];
            string type = IsWindows ? "serverBedrockWindows" : "serverBedrockLinux";
            // Takes the first link whose downloadType matches; the result is null when no link
            // matches or the list is missing.
            return (links?.AsArray() ?? new JsonArray()).FirstOrDefault(node => node?["downloadType"]?.GetValue<string>() == type)?["downloadUrl"]?.GetValue<string>();
        }

        private static string? GetVersion(string url)
        {
            Match match = Regex.Match(url, @"bedrock-server-([\d.]+)\.zip");
            return match.Success ? match.Groups[1].Value : null;
        }

        public override InstallTask? GenerateInstallServerTask(string version)
        {
            return new InstallTask(this, version, async (task, token) =>
            {
                string? url = await GetDownloadUrlAsync().ConfigureAwait(false);
                // Only the newest version can be had, so a failed lookup or a request for any
                // other version fails the install before anything is written.
                if (url is null || GetVersion(url) != version)
                    return false;
                string archive = Path.Combine(ServerDirectory, "bedrock-server.zip");
                // The download fills 0 to 70 percent of the overall progress, and extraction fills
                // the rest.
                if (!await task.DownloadFileAsync(url, archive, null, 0, 70, token).ConfigureAwait(false))
                    return false;
                var status = new DecompressionStatus();
                task.ChangeStatus(status);
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                {
                    int done = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        token.ThrowIfCancellationRequested();
                        // Each entry's path is resolved in full, and entries that resolve outside
                        // the server folder are skipped.
                        string target = Path.GetFullPath(Path.Combine(ServerDirectory, entry.FullName));
                        if (!target.StartsWith(Path.GetFullPath(ServerDirectory), StringComparison.Ordinal))
                            continue;
                        // Names ending in a slash are folder entries, and they only create the
                        // folder.
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                            Directory.CreateDirectory(target);
                        else if (!(File.Exists(target) && Array.IndexOf(KeptFiles, entry.FullName) >= 0))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                            entry.ExtractToFile(target, true);
                        }
                        // With 200 entries, the 50th sets the status to 25 and the overall
                        // progress to 70 + 25 * 0.3 = 77.5; the last entry reaches 100.
                        status.Percentage = ++done * 100.0 / zip.Entries.Count;
                        task.ChangePercentage(70 + status.Percentage * 0.3);
                    }
                }
                // The archive is deleted after the using block has disposed the ZipArchive that
                // held it open.
                File.Delete(archive);
                // Outside Windows, chmod marks the extracted binary as executable, and WaitForExit
                // holds the install until chmod ends.
                if (!IsWindows)
                    System.Diagnostics.Process.Start("chmod", $"+x \"{Path.Combine(ServerDirectory, "bedrock_server")}\"")?.WaitForExit();
                OnServerVersionInstalled(version);
                return true;
            });
        }

        private sealed class SoftwareContext : SoftwareContextBase<BedrockDedicated>
        {
            public SoftwareContext() : base("bedrockDedicated")
            {
            }

            protected override async Task<IReadOnlyList<string>> LoadSoftwareVersionsAsync()
            {
                string? url = await GetDownloadUrlAsync().ConfigureAwait(false);
                string? version = url is null ? null : GetVersion(url);
                // Gives zero or one version: an empty list when no matching URL is found or its
                // name carries no version.
                return version is null ? Array.Empty<string>() : new[] { version };
            }
        }
    }

    /// <summary>
    /// PowerNukkit, a Bedrock Edition server written in Java, from Maven Central.
    /// </summary>
    public sealed class PowerNukkit : Server
    {
        public const string MavenAddress = "https://repo1.maven.org/maven2/org/powernukkit/powernukkit";

        public static ISoftwareContext Software { get; } = new SoftwareContext();

        private JavaPropertyFile? _serverProperties;

        public override PropertyFile[] GetServerPropertyFiles()
            => new PropertyFile[] { _serverProperties ??= new JavaPropertyFile(Path.Combine(ServerDirectory, "server.properties")) };

        protected override (string FileName, string Arguments)? GetStartCommand(RuntimeEnvironment environment)
        {
            // An environment that is not Java, or none at all, falls back to the shared default
            // Java set-up.
            JavaRuntimeEnvironment java = environment as JavaRuntimeEnvironment ?? RuntimeEnvironment.JavaDefault;
            return (java.JavaPath, java.GetArguments("powernukkit.jar"));
        }

        public override InstallTask? GenerateInstallServerTask(string version)
        {
            return new InstallTask(this, version, async (task, token) =>
            {
                string url = $"{MavenAddress}/{version}/powernukkit-{version}-shaded.jar";
                // The .sha1 file may hold the hash followed by a space and more text, so only its
                // first word is parsed into the hash that the download is checked against.
                string sha1 = (await WTCore.HttpClient.GetStringAsync(url + ".sha1").ConfigureAwait(false)).Trim().Split(' ')[0];
                if (!await task.DownloadFileAsync(url, Path.Combine(ServerDirectory, "powernukkit.jar"), InstallTask.ParseHash(sha1), 0, 100, token).ConfigureAwait(false))
                    return false;
                OnServerVersionInstalled(version);
                return true;
            });
        }

        private sealed class SoftwareContext : SoftwareContextBase<PowerNukkit>
        {
            public SoftwareContext() : base("powernukkit")
            {
            }

            protected override async Task<IReadOnlyList<string>> LoadSoftwareVersionsAsync()
            {
                string metadata = await GetStringAsync(MavenAddress + "/maven-metadata.xml").ConfigureAwait(false);
                // Takes every version element in the metadata without filtering, and reverses
                // their document order so the last one listed comes first.
                return Regex.Matches(metadata, "<version>([^<]+)</version>").Cast<Match>().Select(m => m.Groups[1].Value).Reverse().ToArray();
            }
        }
    }
}
