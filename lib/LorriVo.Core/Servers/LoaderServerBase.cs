using System.Text.Json.Nodes;
using LorriVo.Core.Property;

namespace LorriVo.Core.Servers
{
    /// <summary>
    /// A server whose software puts a loader of its own version on a Minecraft version; the
    /// loader's version is kept in the server's info file under the key the software names.
    /// </summary>
    public abstract class LoaderServerBase : JavaEditionServerBase
    {
        private readonly string _loaderVersionKey;

        protected LoaderServerBase(string loaderVersionKey) => _loaderVersionKey = loaderVersionKey;

        public string LoaderVersion { get; protected set; } = string.Empty;

        protected override bool LoadServerCore(JsonPropertyFile info)
        {
            LoaderVersion = (info[_loaderVersionKey] as JsonValue)?.GetValue<string>() ?? string.Empty;
            return true;
        }

        protected override void SaveServerCore(JsonPropertyFile info) => info[_loaderVersionKey] = JsonValue.Create(LoaderVersion);

        /// <summary>Installs the newest loader of <paramref name="version"/>.</summary>
        public override InstallTask? GenerateInstallServerTask(string version) => GenerateInstallServerTask(version, null);

        public override InstallTask? GenerateUpdateServerTask() => GenerateInstallServerTask(ServerVersion, LoaderVersion);

        /// <summary>Installs <paramref name="loaderVersion"/> on <paramref name="version"/>; the
        /// newest loader when it is null.</summary>
        public abstract InstallTask? GenerateInstallServerTask(string version, string? loaderVersion);
    }
}
