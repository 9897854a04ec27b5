using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LorriVo.Core.Property;
using LorriVo.Core.Runtime;

namespace LorriVo.Core.Servers
{
    /// <summary>
    /// A server that runs on Java from a jar in its folder, with server.properties as its main
    /// settings file.
    /// </summary>
    public abstract class JavaEditionServerBase : Server
    {
        private JavaPropertyFile? _serverProperties;

        public JavaPropertyFile ServerProperties => _serverProperties ??= new JavaPropertyFile(Path.Combine(ServerDirectory, "server.properties"));

        public override PropertyFile[] GetServerPropertyFiles() => new PropertyFile[] { ServerProperties };

        /// <summary>The jar that starts the server, relative to its folder.</summary>
        protected abstract string GetJarFileName();

        protected override (string FileName, string Arguments)? GetStartCommand(RuntimeEnvironment environment)
        {
            JavaRuntimeEnvironment java = environment as JavaRuntimeEnvironment ?? RuntimeEnvironment.JavaDefault;
            return (java.JavaPath, java.GetArguments(GetJarFileName()));
        }

        /// <summary>An install task that downloads the jar from <paramref name="getDownload"/>'s
        /// address (checked against its hash when it gives one) to <see cref="GetJarFileName"/>.</summary>
        protected InstallTask CreateDownloadJarTask(string version, Func<CancellationToken, Task<(string Url, string? Hash)?>> getDownload)
        {
            return new InstallTask(this, version, async (task, token) =>
            {
                var download = await getDownload(token).ConfigureAwait(false);
                if (download is null)
                    return false;
                string path = Path.Combine(ServerDirectory, GetJarFileName());
                if (!await task.DownloadFileAsync(download.Value.Url, path, InstallTask.ParseHash(download.Value.Hash), 0, 100, token).ConfigureAwait(false))
                    return false;
                OnServerVersionInstalled(version);
                return true;
            });
        }
    }
}
