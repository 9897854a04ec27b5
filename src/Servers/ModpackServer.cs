using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LorriVo.Core;
using LorriVo.Core.Property;
using LorriVo.Core.Runtime;
using LorriVo.Core.Software;
using LorriVo.Windows.Servers.Modpacks;

namespace LorriVo.Windows.Servers
{
    /// <summary>
    /// A server installed from a modpack: the loader server it runs on (its inner server, kept in
    /// modpack_inner.json of the same folder) with the modpack's mods and files.
    /// </summary>
    public sealed class ModpackServer : Server
    {
        public const string InnerServerInfoFileName = "modpack_inner.json";

        /// <summary>The Java set-up a modpack server without its own runs with.</summary>
        public static JavaRuntimeEnvironment JavaDefault { get; } = new JavaRuntimeEnvironment("java", "-Xmx4096M -Xms4096M", "nogui");

        public static ISoftwareContext Software { get; } = new SoftwareContext();

        public string ModpackName { get; private set; } = string.Empty;

        /// <summary>The loader server the modpack runs on; null before it is installed.</summary>
        public Server InnerServer { get; private set; }

        internal void OnModpackInstalled(string modpackName, string version, Server innerServer)
        {
            ModpackName = modpackName ?? string.Empty;
            InnerServer = innerServer;
            OnServerVersionInstalled(version ?? innerServer.ServerVersion);
        }

        protected override bool LoadServerCore(JsonPropertyFile info)
        {
            ModpackName = (info["modpack.name"] as JsonValue)?.GetValue<string>() ?? string.Empty;
            InnerServer = Server.LoadServer(ServerDirectory, InnerServerInfoFileName);
            return true;
        }

        protected override void SaveServerCore(JsonPropertyFile info)
        {
            info["modpack.name"] = JsonValue.Create(ModpackName);
            InnerServer?.SaveServer();
        }

        public override PropertyFile[] GetServerPropertyFiles() => InnerServer?.GetServerPropertyFiles() ?? Array.Empty<PropertyFile>();

        protected override (string FileName, string Arguments)? GetStartCommand(RuntimeEnvironment environment)
            => InnerServer?.CreateStartCommand(environment);

        /// <summary>Modpacks are installed from a provider's file, not from a version.</summary>
        public override InstallTask GenerateInstallServerTask(string version) => null;

        public ModpackInstallTask GenerateInstallServerTask(IModpackProvider provider, IProvidedModpackFileInfo fileInfo)
            => new ModpackInstallTask(this, provider, fileInfo);

        private sealed class SoftwareContext : ISoftwareContext
        {
            public string GetSoftwareId() => "modpack";

            public Type GetServerType() => typeof(ModpackServer);

            public Task<bool> TryInitializeAsync() => Task.FromResult(true);

            public Task<IReadOnlyList<string>> GetSoftwareVersionsAsync() => Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        }
    }
}
