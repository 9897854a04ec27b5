/*
 * Installs loaders that come as an installer jar run with --installServer in the server folder.
 * The base picks the loader version, by default the first one the software context lists for the
 * game version. It then downloads and runs the installer and records the loader once that
 * succeeds. At start it prefers the argument file the installer wrote under libraries, adding
 * user_jvm_args.txt when present, and falls back to the base start command when that file is
 * missing. The two subclasses differ in where installers live and how loader versions map to game
 * versions, and each caches its fetched list in its software context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LorriVo.Core.Runtime;
using LorriVo.Core.Servers;
using LorriVo.Core.Software;

namespace LorriVo.Core
{
    /// <summary>
    /// A server set up by a loader's installer (<c>--installServer</c>): newer ones start through
    /// the argument file the installer writes, older ones from the jar it leaves.
    /// </summary>
    public abstract class InstallerServerBase : LoaderServerBase
    {
        protected InstallerServerBase(string loaderVersionKey) : base(loaderVersionKey)
        {
        }

        public override string GetReadableVersion() => $"{ServerVersion}-{LoaderVersion}";

        /// <summary>The software whose loader versions are listed per Minecraft version.</summary>
        protected abstract IForgeLikeSoftwareContext LoaderSoftware { get; }

        /// <summary>Where the installer of <paramref name="loaderVersion"/> for
        /// <paramref name="version"/> is.</summary>
        protected abstract string GetInstallerUrl(string version, string loaderVersion);

        /// <summary>Installs <paramref name="loaderVersion"/>, or the newest loader of
        /// <paramref name="version"/> when it is null.</summary>
        public override InstallTask? GenerateInstallServerTask(string version, string? loaderVersion)
        {
            return new InstallTask(this, version, async (task, token) =>
            {
                // Both contexts return loader versions in reversed response order, and the first
                // entry is the default; with none found, the install fails before any download.
                loaderVersion ??= (await LoaderSoftware.GetForgeVersionsFromMinecraftVersionAsync(version).ConfigureAwait(false)).FirstOrDefault();
                if (loaderVersion is null)
                    return false;
                if (!await RunInstallerAsync(task, GetInstallerUrl(version, loaderVersion), "--installServer", token).ConfigureAwait(false))
                    return false;
                // Recorded only after the installer succeeded, so a failure keeps the old loader
                // version.
                LoaderVersion = loaderVersion;
                OnServerVersionInstalled(version);
                return true;
            });
        }

        /// <summary>The argument file of newer installers, relative to the folder; null for none.</summary>
        protected abstract string? GetArgumentFileName();

        protected override (string FileName, string Arguments)? GetStartCommand(RuntimeEnvironment environment)
        {
            string? argumentFile = GetArgumentFileName();
            // Checked on every start, so a server whose folder has no argument file starts through
            // the base class's command.
            if (argumentFile is null || !File.Exists(Path.Combine(ServerDirectory, argumentFile)))
                return base.GetStartCommand(environment);
            JavaRuntimeEnvironment java = environment as JavaRuntimeEnvironment ?? RuntimeEnvironment.JavaDefault;
            // With both files present and the default Java set-up, the arguments are -Xmx1024M
            // -Xms1024M @user_jvm_args.txt @<argument file> nogui; Java reads each @ file as more
            // arguments. Trim removes the space left at either end by empty pre or post arguments.
            string userArguments = File.Exists(Path.Combine(ServerDirectory, "user_jvm_args.txt")) ? " @user_jvm_args.txt" : string.Empty;
            return (java.JavaPath, $"{java.JavaPreArguments}{userArguments} @{argumentFile} {java.JavaPostArguments}".Trim());
        }

        /// <summary>Downloads the installer from <paramref name="installerUrl"/> and runs it in the
        /// server's folder.</summary>
        private async ValueTask<bool> RunInstallerAsync(InstallTask task, string installerUrl, string installerArguments, CancellationToken token)
        {
            // The installer keeps the file name from its URL path, so the NeoForge installer for
            // 20.4.237 is saved as neoforge-20.4.237-installer.jar in the server folder.
            string installer = Path.Combine(ServerDirectory, Path.GetFileName(new Uri(installerUrl).AbsolutePath));
            // The download fills 0 to 30 percent of the progress, and the installer run follows
            // it.
            if (!await task.DownloadFileAsync(installerUrl, installer, null, 0, 30, token).ConfigureAwait(false))
                return false;
            JavaRuntimeEnvironment java = GetRuntimeEnvironment() as JavaRuntimeEnvironment ?? RuntimeEnvironment.JavaDefault;
            bool success = await task.RunProcessAsync(java.JavaPath, $"-jar \"{installer}\" {installerArguments}", ServerDirectory, token).ConfigureAwait(false);
            // Cleanup only tries its best: an IOException such as a busy file leaves files behind
            // without failing the install, and the run's result is still returned. Deleting a log
            // that was never written does not throw.
            try
            {
                File.Delete(installer);
                File.Delete(installer + ".log");
            }
            catch (IOException)
            {
            }
            return success;
        }

        /// <summary>
        /// Windows hosts use win_args.txt and other hosts unix_args.txt; both subclasses build
        /// their argument file path from this name.
        /// </summary>
        internal static string ArgumentFileName => Environment.OSVersion.Platform == PlatformID.Win32NT ? "win_args.txt" : "unix_args.txt";
    }

    /// <summary>
    /// Minecraft Forge, from its Maven repository.
    /// </summary>
    public sealed class Forge : InstallerServerBase
    {
        public const string MetadataAddress = "https://files.minecraftforge.net/net/minecraftforge/forge/maven-metadata.json";
        public const string MavenAddress = "https://maven.minecraftforge.net/net/minecraftforge/forge";

        public static IForgeLikeSoftwareContext Software { get; } = new SoftwareContext();

        public Forge() : base("forge-version")
        {
        }

        public string ForgeVersion => LoaderVersion;

        private string FullVersion => $"{ServerVersion}-{ForgeVersion}";

        /// <summary>
        /// The folder under libraries is named after the combined game and loader version, the same
        /// string the jar names use.
        /// </summary>
        protected override string? GetArgumentFileName() => $"libraries/net/minecraftforge/forge/{FullVersion}/{ArgumentFileName}";

        protected override string GetJarFileName()
        {
            // Checks these jar names in order, and the first one that exists is used; when none
            // exists, the plain name is still returned.
            foreach (string name in new[] { $"forge-{FullVersion}.jar", $"forge-{FullVersion}-universal.jar", $"forge-{FullVersion}-shim.jar" })
            {
                if (File.Exists(Path.Combine(ServerDirectory, name)))
                    return name;
            }
            return $"forge-{FullVersion}.jar";
        }

        protected override IForgeLikeSoftwareContext LoaderSoftware => Software;

        protected override string GetInstallerUrl(string version, string loaderVersion)
            => $"{MavenAddress}/{version}-{loaderVersion}/forge-{version}-{loaderVersion}-installer.jar";

        private sealed class SoftwareContext : SoftwareContextBase<Forge>, IForgeLikeSoftwareContext
        {
            /// <summary>
            /// Filled on first use and kept for the context's lifetime. A response that is not a
            /// JSON object caches an empty map, while an exception leaves the field unset so the
            /// next call fetches again.
            /// </summary>
            private Dictionary<string, List<string>>? _builds;

            public SoftwareContext() : base("forge")
            {
            }

            private async Task<Dictionary<string, List<string>>> GetBuildsAsync()
            {
                if (_builds is not null)
                    return _builds;
                var builds = new Dictionary<string, List<string>>();
                // The metadata maps each game version to a list of build names.
                if (await GetJsonAsync(MetadataAddress).ConfigureAwait(false) is JsonObject metadata)
                {
                    foreach (var pair in metadata)
                    {
                        var list = new List<string>();
                        foreach (JsonNode? node in pair.Value?.AsArray() ?? new JsonArray())
                        {
                            string entry = node!.GetValue<string>();
                            // An entry that starts with the game version and a dash has that
                            // prefix cut, leaving only the loader part; entries without the prefix
                            // are kept whole.
                            list.Add(entry.StartsWith(pair.Key + "-", StringComparison.Ordinal) ? entry.Substring(pair.Key.Length + 1) : entry);
                        }
                        // Reversed so the last listed build comes first, and the install task
                        // takes that one as its default.
                        list.Reverse();
                        builds[pair.Key] = list;
                    }
                }
                return _builds = builds;
            }

            protected override async Task<IReadOnlyList<string>> LoadSoftwareVersionsAsync()
            {
                var builds = await GetBuildsAsync().ConfigureAwait(false);
                // Only keys that parse as a Version, directly or with .0 added, are kept; the .0
                // lets a one-part key such as 1 read as 1.0, and keys with any non-numeric part
                // drop out. Sorting compares numbers, newest first, so 1.20.10 comes before
                // 1.20.9.
                return builds.Keys.Where(key => Version.TryParse(key, out _) || Version.TryParse(key + ".0", out _))
                    .OrderByDescending(key => Version.TryParse(key, out Version? v) ? v : Version.Parse(key + ".0")).ToArray();
            }

            public async Task<IReadOnlyList<string>> GetForgeVersionsFromMinecraftVersionAsync(string minecraftVersion)
            {
                // Network, timeout and JSON errors give an empty list, and the cache stays unset
                // so a later call tries again.
                try
                {
                    var builds = await GetBuildsAsync().ConfigureAwait(false);
                    // A game version missing from the metadata gives an empty list rather than an
                    // error.
                    return builds.TryGetValue(minecraftVersion, out List<string>? list) ? list : (IReadOnlyList<string>)Array.Empty<string>();
                }
                catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException || ex is System.Text.Json.JsonException)
                {
                    return Array.Empty<string>();
                }
            }
        }
    }

    /// <summary>
    /// NeoForge, from its Maven repository; a NeoForge version names its Minecraft version
    /// (20.4.x is for 1.20.4, 21.0.x for 1.21).
    /// </summary>
    public sealed class NeoForge : InstallerServerBase
    {
        public const string MavenAddress = "https://maven.neoforged.net";

        public static IForgeLikeSoftwareContext Software { get; } = new SoftwareContext();

        public NeoForge() : base("neoForgeVersion")
        {
        }

        public string NeoForgeVersion => LoaderVersion;

        protected override string? GetArgumentFileName() => $"libraries/net/neoforged/neoforge/{NeoForgeVersion}/{ArgumentFileName}";

        protected override string GetJarFileName() => $"neoforge-{NeoForgeVersion}.jar";

        protected override IForgeLikeSoftwareContext LoaderSoftware => Software;

        protected override string GetInstallerUrl(string version, string loaderVersion)
            => $"{MavenAddress}/releases/net/neoforged/neoforge/{loaderVersion}/neoforge-{loaderVersion}-installer.jar";

        /// <summary>"20.4.237" is for 1.20.4; "21.0.1-beta" for 1.21.</summary>
        internal static string GetMinecraftVersion(string neoForgeVersion)
        {
            // Drops everything after the first dash and splits the rest on dots. 20.4.237 gives
            // the parts 20, 4 and 237, so the result is 1.20.4; 21.0.1-beta gives 21, 0 and 1, and
            // the zero second part makes the result 1.21.
            string[] parts = neoForgeVersion.Split('-')[0].Split('.');
            // A version with no dot is returned unchanged, so it matches only a game version
            // spelled exactly the same.
            if (parts.Length < 2)
                return neoForgeVersion;
            return parts[1] == "0" ? $"1.{parts[0]}" : $"1.{parts[0]}.{parts[1]}";
        }

        private sealed class SoftwareContext : SoftwareContextBase<NeoForge>, IForgeLikeSoftwareContext
        {
            /// <summary>
            /// Holds the whole release list. Like the Forge builds, it is kept once a fetch returns
            /// and left unset after an exception.
            /// </summary>
            private List<string>? _versions;

            public SoftwareContext() : base("neoforge")
            {
            }

            private async Task<List<string>> GetAllAsync()
            {
                if (_versions is not null)
                    return _versions;
                JsonNode? versions = (await GetJsonAsync($"{MavenAddress}/api/maven/versions/releases/net/neoforged/neoforge").ConfigureAwait(false))?["versions"];
                // Each entry must be a string; a missing versions array gives an empty list, which
                // is then cached.
                var list = (versions?.AsArray() ?? new JsonArray()).Select(node => node!.GetValue<string>()).ToList();
                // Reversed from the response order so the last version listed comes first, and the
                // install takes that one as its default.
                list.Reverse();
                return _versions = list;
            }

            protected override async Task<IReadOnlyList<string>> LoadSoftwareVersionsAsync()
                => (await GetAllAsync().ConfigureAwait(false)).Select(GetMinecraftVersion).Distinct().ToArray();

            public async Task<IReadOnlyList<string>> GetForgeVersionsFromMinecraftVersionAsync(string minecraftVersion)
            {
                try
                {
                    // The matching loader versions keep the cached reversed order, so the first of
                    // them is the install's default.
                    return (await GetAllAsync().ConfigureAwait(false)).Where(v => GetMinecraftVersion(v) == minecraftVersion).ToArray();
                }
                catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException || ex is System.Text.Json.JsonException)
                {
                    return Array.Empty<string>();
                }
            }
        }
    }
}
