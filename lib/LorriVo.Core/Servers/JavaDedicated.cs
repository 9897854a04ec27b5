/*
 * Installs and lists Mojang's vanilla Java Edition server: the install task looks up a version's
 * jar address and hash in the Mojang manifest, and the shared base downloads it as
 * minecraft_server.jar.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LorriVo.Core.Servers;
using LorriVo.Core.Software;
using LorriVo.Core.Utils;

namespace LorriVo.Core
{
    /// <summary>
    /// Mojang's own Java Edition server (vanilla).
    /// </summary>
    public sealed class JavaDedicated : JavaEditionServerBase
    {
        public static ISoftwareContext Software { get; } = new SoftwareContext();

        protected override string GetJarFileName() => "minecraft_server.jar";

        public override InstallTask? GenerateInstallServerTask(string version)
            => CreateDownloadJarTask(version, async _ => await MojangAPI.GetServerDownloadAsync(version).ConfigureAwait(false));

        private sealed class SoftwareContext : SoftwareContextBase<JavaDedicated>
        {
            public SoftwareContext() : base("javaDedicated")
            {
            }

            /// <summary>
            /// The list keeps the manifest's order and includes every kind of version, not just
            /// releases.
            /// </summary>
            protected override Task<IReadOnlyList<string>> LoadSoftwareVersionsAsync() => MojangAPI.GetVersionListAsync();
        }
    }
}
