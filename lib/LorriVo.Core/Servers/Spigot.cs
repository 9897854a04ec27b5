/*
 * Builds Spigot and CraftBukkit on this machine with Spigot's BuildTools instead of downloading a
 * ready jar. Versions come from scraping the hub's version listing. An install downloads
 * BuildTools.jar into a shared cache folder and runs it with the server's Java, watching its
 * output to move the task's status and percentage. It then copies the built jar into the server
 * folder and marks the version installed. Both server types share one context type and one build
 * method, differing only in the CraftBukkit flag and the jar name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LorriVo.Core.Property;
using LorriVo.Core.Runtime;
using LorriVo.Core.Servers;
using LorriVo.Core.Software;

namespace LorriVo.Core
{
    /// <summary>
    /// Spigot and CraftBukkit are built on this machine by Spigot's BuildTools; the versions it can
    /// build are listed by its version service.
    /// </summary>
    internal static class SpigotBuildTools
    {
        public const string HubAddress = "https://hub.spigotmc.org";

        public static string BuildToolsAddress => HubAddress + "/jenkins/job/BuildTools/lastSuccessfulBuild/artifact/target/BuildTools.jar";

        public static async Task<IReadOnlyList<string>> GetVersionsAsync()
        {
            string listing = await WTCore.HttpClient.GetStringAsync(HubAddress + "/versions/").ConfigureAwait(false);
            // Each link to a file named like "1.20.4.json" yields "1.20.4". Duplicates are
            // dropped, and Version comparison orders numerically, so "1.20.4" comes before "1.9",
            // which plain string order would reverse.
            return Regex.Matches(listing, @"href=""(\d+\.\d+(?:\.\d+)?)\.json""").Cast<Match>()
                .Select(match => match.Groups[1].Value).Distinct()
                .OrderByDescending(version => Version.Parse(version)).ToArray();
        }

        /// <summary>Builds <paramref name="version"/> with BuildTools and puts the jar at
        /// <paramref name="jarPath"/>.</summary>
        public static async ValueTask<bool> BuildAsync(InstallTask task, Server server, string version, bool craftBukkit, string jarPath, CancellationToken token)
        {
            var status = new SpigotBuildToolsStatus { State = SpigotBuildToolsStatus.ToolState.Initialize };
            task.ChangeStatus(status);
            // One work folder under the cache serves every server, so BuildTools.jar and its
            // output folder are shared between builds.
            string workDirectory = Path.Combine(WTCore.CachePath, "BuildTools");
            Directory.CreateDirectory(workDirectory);
            string buildTools = Path.Combine(workDirectory, "BuildTools.jar");
            if (!await task.DownloadFileAsync(BuildToolsAddress, buildTools, null, 0, 10, token).ConfigureAwait(false))
                return false;
            // The same status object is published again and then advanced to Update; later state
            // changes mutate this object rather than publishing a new one.
            task.ChangeStatus(status);
            status.State = SpigotBuildToolsStatus.ToolState.Update;
            string outputDirectory = Path.Combine(workDirectory, "out");
            Directory.CreateDirectory(outputDirectory);
            JavaRuntimeEnvironment java = server.GetRuntimeEnvironment() as JavaRuntimeEnvironment ?? RuntimeEnvironment.JavaDefault;
            // Paths are quoted so folders with spaces survive; with craftBukkit the tool is also
            // asked to compile CraftBukkit.
            string arguments = $"-jar \"{buildTools}\" --rev {version} --output-dir \"{outputDirectory}\"" + (craftBukkit ? " --compile craftbukkit" : string.Empty);
            bool success = await task.RunProcessAsync(java.JavaPath, arguments, workDirectory, token, line =>
            {
                // The state check means only the first output line containing "Compiling" switches
                // to Build and sets 50 percent.
                if (status.State != SpigotBuildToolsStatus.ToolState.Build && line.IndexOf("Compiling", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    status.State = SpigotBuildToolsStatus.ToolState.Build;
                    task.ChangePercentage(50);
                }
            }, status).ConfigureAwait(false);
            // For example, version 1.20.4 is expected as spigot-1.20.4.jar, or
            // craftbukkit-1.20.4.jar, in the output folder.
            string built = Path.Combine(outputDirectory, (craftBukkit ? "craftbukkit-" : "spigot-") + version + ".jar");
            if (!success || !File.Exists(built))
                return false;
            // Overwrites any jar already in the server folder. Deleting the output copy keeps a
            // leftover jar from passing the existence check of a later build of the same version.
            File.Copy(built, jarPath, true);
            File.Delete(built);
            server.OnServerVersionInstalled(version);
            return true;
        }

        public sealed class Context<TServer> : SoftwareContextBase<TServer> where TServer : Server
        {
            public Context(string softwareId) : base(softwareId)
            {
            }

            protected override Task<IReadOnlyList<string>> LoadSoftwareVersionsAsync() => GetVersionsAsync();
        }
    }

    public sealed class Spigot : JavaEditionServerBase
    {
        public static ISoftwareContext Software { get; } = new SpigotBuildTools.Context<Spigot>("spigot");

        private YamlPropertyFile? _spigotYml;

        public YamlPropertyFile SpigotYMLFile => _spigotYml ??= new YamlPropertyFile(Path.Combine(ServerDirectory, "spigot.yml"));

        protected override string GetJarFileName() => "spigot.jar";

        public override InstallTask? GenerateInstallServerTask(string version)
            => new InstallTask(this, version, (task, token) => SpigotBuildTools.BuildAsync(task, this, version, false, Path.Combine(ServerDirectory, GetJarFileName()), token));
    }

    public sealed class CraftBukkit : JavaEditionServerBase
    {
        public static ISoftwareContext Software { get; } = new SpigotBuildTools.Context<CraftBukkit>("craftbukkit");

        protected override string GetJarFileName() => "craftbukkit.jar";

        public override InstallTask? GenerateInstallServerTask(string version)
            => new InstallTask(this, version, (task, token) => SpigotBuildTools.BuildAsync(task, this, version, true, Path.Combine(ServerDirectory, GetJarFileName()), token));
    }
}
