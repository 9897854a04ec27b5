using System;
using LorriVo.Core;
using LorriVo.PrivateComLib.Helpers;

namespace LorriVo.PrivateComLib.Servers
{
    /// <summary>
    /// Gathers what a new server needs (its software type and folder) and makes it.
    /// </summary>
    public abstract class ServerBuilderBase<TBuilder> where TBuilder : ServerBuilderBase<TBuilder>
    {
        private Type? _serverType;
        private string? _serverDirectory;

        protected ServerBuilderBase()
        {
        }

        /// <summary>Starts from an existing server's type and folder (to install it again).</summary>
        protected ServerBuilderBase(Server original)
        {
            _serverType = original.GetType();
            _serverDirectory = original.ServerDirectory;
        }

        public TBuilder WithServerType<TServer>() where TServer : Server => WithServerType(typeof(TServer));

        public TBuilder WithServerType(Type serverType)
        {
            if (!typeof(Server).IsAssignableFrom(serverType))
                throw new ArgumentException("Not a server type.", nameof(serverType));
            _serverType = serverType;
            return (TBuilder)this;
        }

        public Type? GetServerType() => _serverType;

        public void ClearServerType() => _serverType = null;

        public TBuilder WithServerDirectory(string serverDirectory)
        {
            _serverDirectory = serverDirectory;
            return (TBuilder)this;
        }

        public string? GetServerDirectory() => _serverDirectory;

        public virtual bool IsCompleted() => _serverType is not null && !string.IsNullOrWhiteSpace(_serverDirectory);

        /// <summary>The new server; null when the builder is not complete or its software is not
        /// registered.</summary>
        public Server? Build()
        {
            if (!IsCompleted())
                return null;
            try
            {
                return Server.CreateServer(_serverType!, _serverDirectory!);
            }
            catch (ServerSoftwareIsNotRegisteredException)
            {
                return null;
            }
        }

        /// <summary>Whether <paramref name="server"/> is what this builder would make: the same type
        /// in the same folder.</summary>
        public bool IsSimular(Server server)
            => server.GetType() == _serverType && _serverDirectory is not null && PathHelper.GetRelativePath(_serverDirectory, server.ServerDirectory) == ".";
    }

    public sealed class ServerBuilder : ServerBuilderBase<ServerBuilder>
    {
        public ServerBuilder()
        {
        }

        public ServerBuilder(Server original) : base(original)
        {
        }
    }
}
