/*
 * Installs loaders that work with any game version, each backed by JSON version lists from a meta
 * service. The base install task picks the loader version, by default the first one listed. It
 * then hands off to the subclass's InstallAsync and records the loader only on success. One
 * subclass downloads a ready launcher jar built from the game, loader and newest installer
 * versions; the other reads Maven metadata for an installer, downloads it and runs it with Java in
 * the server folder. Both contexts list stable game versions and all loader versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LorriVo.Core.Runtime;
using LorriVo.Core.Servers;
using LorriVo.Core.Software;

namespace LorriVo.Core
{
    /// <summary>
    /// A loader that runs on any Minecraft version, started through the launcher jar its installer
    /// gives.
    /// </summary>
    public abstract class FabricLikeServerBase : LoaderServerBase
    {
        protected FabricLikeServerBase() : base("loaderVersion")
        {
        }

        public override string GetReadableVersion() => $"{ServerVersion} ({LoaderVersion})";

        public override InstallTask? GenerateInstallServerTask(string version, string? loaderVersion)
        {
            return new InstallTask(this, version, async (task, token) =>
            {
                // The status starts at Initialize while versions are fetched, and InstallAsync
                // moves it on.
                var status = new FabricInstallerStatus { State = SpigotBuildToolsStatus.ToolState.Initialize };
                task.ChangeStatus(status);
                // With no loader given, the first listed is taken; an empty list fails the
                // install, and that includes a failed fetch, since the context turns errors into
                // an empty list.
                loaderVersion ??= (await GetLoaderVersionsAsync().ConfigureAwait(false)).FirstOrDefault();
                if (loaderVersion is null || !await InstallAsync(task, status, version, loaderVersion, token).ConfigureAwait(false))
                    return false;
                // Set only after a successful install, so a failed one leaves the old loader
                // version recorded.
                LoaderVersion = loaderVersion;
                OnServerVersionInstalled(version);
                return true;
            });
        }

        protected abstract Task<IReadOnlyList<string>> GetLoaderVersionsAsync();

        protected abstract Task<bool> InstallAsync(InstallTask task, FabricInstallerStatus status, string version, string loaderVersion, CancellationToken token);

        internal static async Task<IReadOnlyList<string>> GetVersionListAsync(string url, bool stableOnly)
        {
            JsonNode? list = JsonNode.Parse(await WTCore.HttpClient.GetStringAsync(url).ConfigureAwait(false));
            // A document that is missing or not an array gives an empty list. With stableOnly,
            // entries marked stable false are dropped, and entries without the flag are kept.
            // Every kept entry must carry a string version, or the Select throws.
            return (list?.AsArray() ?? new JsonArray())
                .Where(node => !stableOnly || node?["stable"]?.GetValue<bool>() != false)
                .Select(node => node!["version"]!.GetValue<string>()).ToArray();
        }

        internal sealed class Context<TServer> : SoftwareContextBase<TServer>, IFabricLikeSoftwareContext where TServer : Server
        {
            private readonly string _gameAddress;
            private readonly string _loaderAddress;

            public Context(string softwareId, string gameAddress, string loaderAddress) : base(softwareId)
            {
                _gameAddress = gameAddress;
                _loaderAddress = loaderAddress;
            }

            /// <summary>
            /// Game versions are limited to stable ones, while loader versions include unstable
            /// ones too.
            /// </summary>
            protected override Task<IReadOnlyList<string>> LoadSoftwareVersionsAsync() => GetVersionListAsync(_gameAddress, true);

            public async Task<IReadOnlyList<string>> GetSoftwareLoaderVersionsAsync()
            {
                try
                {
                    // Network, timeout and JSON errors become an empty list, so callers see no
                    // loader versions instead of an exception; any other error still propagates.
                    return await GetVersionListAsync(_loaderAddress, false).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException || ex is System.Text.Json.JsonException)
                {
                    return Array.Empty<string>();
                }
            }
        }
    }

    /// <summary>
    /// Fabric, from its meta service, which gives the server launcher jar of a game, loader and
    /// installer version.
    /// </summary>
    public sealed class Fabric : FabricLikeServerBase
    {
        public const string MetaAddress = "https://meta.fabricmc.net/v2/versions";

        public static IFabricLikeSoftwareContext Software { get; } = new Context<Fabric>("fabric", MetaAddress + "/game", MetaAddress + "/loader");

        public string FabricLoaderVersion => LoaderVersion;

        protected override string GetJarFileName() => "fabric-server-launch.jar";

        protected override Task<IReadOnlyList<string>> GetLoaderVersionsAsync() => Software.GetSoftwareLoaderVersionsAsync();

        protected override async Task<bool> InstallAsync(InstallTask task, FabricInstallerStatus status, string version, string loaderVersion, CancellationToken token)
        {
            // The first installer listed is used, and with an empty list nothing is downloaded.
            string? installer = (await GetVersionListAsync(MetaAddress + "/installer", false).ConfigureAwait(false)).FirstOrDefault();
            if (installer is null)
                return false;
            status.State = SpigotBuildToolsStatus.ToolState.Update;
            // The meta service serves a launcher jar for this game, loader and installer
            // combination. It is saved under GetJarFileName and takes the whole progress range.
            string url = $"{MetaAddress}/loader/{version}/{loaderVersion}/{installer}/server/jar";
            return await task.DownloadFileAsync(url, Path.Combine(ServerDirectory, GetJarFileName()), null, 0, 100, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Quilt, whose installer (from Quilt's Maven repository) sets up the server and its launcher.
    /// </summary>
    public sealed class Quilt : FabricLikeServerBase
    {
        public const string MetaAddress = "https://meta.quiltmc.org/v3/versions";
        public const string InstallerMavenAddress = "https://maven.quiltmc.org/repository/release/org/quiltmc/quilt-installer";

        public static IFabricLikeSoftwareContext Software { get; } = new Context<Quilt>("quilt", MetaAddress + "/game", MetaAddress + "/loader");

        public string QuiltLoaderVersion => LoaderVersion;

        protected override string GetJarFileName() => "quilt-server-launch.jar";

        protected override Task<IReadOnlyList<string>> GetLoaderVersionsAsync() => Software.GetSoftwareLoaderVersionsAsync();

        protected override async Task<bool> InstallAsync(InstallTask task, FabricInstallerStatus status, string version, string loaderVersion, CancellationToken token)
        {
            string metadata = await WTCore.HttpClient.GetStringAsync(InstallerMavenAddress + "/maven-metadata.xml").ConfigureAwait(false);
            // The release element names the installer version; without one the install fails
            // before any download.
            Match release = Regex.Match(metadata, "<release>([^<]+)</release>");
            if (!release.Success)
                return false;
            string installerVersion = release.Groups[1].Value;
            string installer = Path.Combine(ServerDirectory, "quilt-installer.jar");
            // The installer download fills the first 30 percent of the progress.
            if (!await task.DownloadFileAsync($"{InstallerMavenAddress}/{installerVersion}/quilt-installer-{installerVersion}.jar", installer, null, 0, 30, token).ConfigureAwait(false))
                return false;
            status.State = SpigotBuildToolsStatus.ToolState.Build;
            task.ChangeStatus(status);
            // The installer runs under the server's own Java set-up, or under the default when
            // there is none or it is not Java.
            JavaRuntimeEnvironment java = GetRuntimeEnvironment() as JavaRuntimeEnvironment ?? RuntimeEnvironment.JavaDefault;
            // Runs with the server folder as working directory, so --install-dir=. installs into
            // that folder.
            bool success = await task.RunProcessAsync(java.JavaPath, $"-jar \"{installer}\" install server {version} {loaderVersion} --install-dir=. --download-server",
                ServerDirectory, token, null, status).ConfigureAwait(false);
            // The installer jar is deleted whether or not the run succeeded, and the run's result
            // is returned afterwards.
            File.Delete(installer);
            return success;
        }
    }
}
