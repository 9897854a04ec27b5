/*
 * Fluent builder for modpack servers that adds a modpack provider and modpack file info on top of
 * the base server builder. Each With method stores its value and returns the same builder for
 * chaining. IsCompleted also requires a provider, but the file info may stay null.
 */
using LorriVo.PrivateComLib.Servers;
using LorriVo.Windows.Servers.Modpacks;

namespace LorriVo.Windows.Servers
{
    public sealed class ModpackServerBuilder : ServerBuilderBase<ModpackServerBuilder>
    {
        private IModpackProvider _provider;
        private IProvidedModpackFileInfo _fileInfo;

        public ModpackServerBuilder()
        {
            WithServerType<ModpackServer>();
        }

        public ModpackServerBuilder(ModpackServer original) : base(original)
        {
        }

        public IModpackProvider GetModpackProvider()
        {
            return _provider;
        }

        public IProvidedModpackFileInfo GetModpackFileInfo()
        {
            return _fileInfo;
        }

        public ModpackServerBuilder WithModpackProvider(IModpackProvider provider)
        {
            _provider = provider;
            return this;
        }

        public ModpackServerBuilder WithModpackFileInfo(IProvidedModpackFileInfo fileInfo)
        {
            _fileInfo = fileInfo;
            return this;
        }

        public override bool IsCompleted()
        {
            return base.IsCompleted() && _provider != null;
        }

        public ModpackServer Build()
        {
            // Returns null if the base build produces a server that is not a ModpackServer.
            return base.Build() as ModpackServer;
        }
    }
}
