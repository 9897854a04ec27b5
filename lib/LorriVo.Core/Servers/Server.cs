using System;
using System.IO;
using System.Text.Json.Nodes;
using LorriVo.Core.Property;
using LorriVo.Core.Runtime;
using LorriVo.Core.Software;

namespace LorriVo.Core
{
    /// <summary>
    /// The software of a server is not registered (or the folder names one that is unknown).
    /// </summary>
    public sealed class ServerSoftwareIsNotRegisteredException : Exception
    {
        public ServerSoftwareIsNotRegisteredException(string softwareId)
            : base($"The server software '{softwareId}' is not registered.")
        {
            SoftwareId = softwareId;
        }

        public string SoftwareId { get; }
    }

    /// <summary>
    /// A server in its folder: what software and version it runs, its name and runtime, kept in
    /// server_info.json in the folder; it runs as one process at a time.
    /// </summary>
    public abstract class Server
    {
        public const string ServerInfoFileName = "server_info.json";

        private string _serverName = string.Empty;
        private string _serverVersion = string.Empty;
        private string _serverDirectory = string.Empty;
        private string _infoFileName = ServerInfoFileName;
        private RuntimeEnvironment? _runtimeEnvironment;
        private JsonPropertyFile? _serverInfoJson;
        private ILocalProcess? _process;

        public event EventHandler? ServerNameChanged;
        public event EventHandler? ServerVersionChanged;
        public event EventHandler? BeforeRunServer;

        public string ServerName
        {
            get => _serverName;
            set
            {
                if (_serverName == value)
                    return;
                _serverName = value;
                ServerNameChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string ServerVersion
        {
            get => _serverVersion;
            protected set
            {
                if (_serverVersion == value)
                    return;
                _serverVersion = value;
                ServerVersionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string ServerDirectory => _serverDirectory;

        /// <summary>Whatever the program keeps with the server while it runs.</summary>
        public object? Tag { get; set; }

        /// <summary>The server's server_info.json.</summary>
        public JsonPropertyFile ServerInfoJson => _serverInfoJson ??= new JsonPropertyFile(Path.Combine(_serverDirectory, _infoFileName));

        /// <summary>A new server of <typeparamref name="T"/> in <paramref name="serverDirectory"/>,
        /// named after the folder.</summary>
        public static T CreateServer<T>(string serverDirectory) where T : Server => (T)CreateServer(typeof(T), serverDirectory);

        /// <summary>A new server kept in the file <paramref name="infoFileName"/> of its folder (a
        /// server inside another one keeps its own file).</summary>
        public static Server CreateServer(Type serverType, string serverDirectory, string infoFileName)
        {
            Server server = CreateServer(serverType, serverDirectory);
            server._infoFileName = infoFileName;
            return server;
        }

        public static Server CreateServer(Type serverType, string serverDirectory)
        {
            if (SoftwareRegister.GetSoftwareContext(serverType, false) is null)
                throw new ServerSoftwareIsNotRegisteredException(serverType.Name);
            Server server = (Server)Activator.CreateInstance(serverType, true)!;
            server._serverDirectory = Path.GetFullPath(serverDirectory);
            server._serverName = Path.GetFileName(server._serverDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return server;
        }

        /// <summary>The server saved in <paramref name="serverDirectory"/>; null when there is none.
        /// A software that is not registered throws <see cref="ServerSoftwareIsNotRegisteredException"/>.</summary>
        public static Server? LoadServer(string serverDirectory) => LoadServer(serverDirectory, ServerInfoFileName);

        /// <summary>The server kept in the file <paramref name="infoFileName"/> of <paramref name="serverDirectory"/>.</summary>
        public static Server? LoadServer(string serverDirectory, string infoFileName)
        {
            string infoPath = Path.Combine(serverDirectory, infoFileName);
            if (!File.Exists(infoPath))
                return null;
            var info = new JsonPropertyFile(infoPath);
            string? softwareId = (info["software"] as JsonValue)?.GetValue<string>();
            if (softwareId is null)
                return null;
            ISoftwareContext? context = SoftwareRegister.GetSoftwareContext(softwareId);
            if (context is null)
                throw new ServerSoftwareIsNotRegisteredException(softwareId);
            Server? server = Load(context.GetServerType(), serverDirectory, info);
            if (server is not null)
                server._infoFileName = infoFileName;
            return server;
        }

        /// <summary>The server saved in <paramref name="serverDirectory"/>, read as a <typeparamref name="T"/>.</summary>
        public static T? LoadServer<T>(string serverDirectory) where T : Server
        {
            string infoPath = Path.Combine(serverDirectory, ServerInfoFileName);
            if (!File.Exists(infoPath))
                return null;
            return (T?)Load(typeof(T), serverDirectory, new JsonPropertyFile(infoPath));
        }

        private static Server? Load(Type serverType, string serverDirectory, JsonPropertyFile info)
        {
            Server server = CreateServer(serverType, serverDirectory);
            server._serverInfoJson = info;
            server._serverName = (info["name"] as JsonValue)?.GetValue<string>() ?? server._serverName;
            server._serverVersion = (info["version"] as JsonValue)?.GetValue<string>() ?? string.Empty;
            if (info["java"] is JsonObject java)
            {
                server._runtimeEnvironment = new JavaRuntimeEnvironment(
                    (java["path"] as JsonValue)?.GetValue<string>() ?? RuntimeEnvironment.JavaDefault.JavaPath,
                    (java["preArgs"] as JsonValue)?.GetValue<string>() ?? RuntimeEnvironment.JavaDefault.JavaPreArguments,
                    (java["postArgs"] as JsonValue)?.GetValue<string>() ?? RuntimeEnvironment.JavaDefault.JavaPostArguments);
            }
            return server.LoadServerCore(info) ? server : null;
        }

        /// <summary>Writes server_info.json; false when it cannot be written.</summary>
        public bool SaveServer()
        {
            JsonPropertyFile info = ServerInfoJson;
            info["name"] = JsonValue.Create(_serverName);
            info["software"] = JsonValue.Create(GetSoftwareId());
            info["version"] = JsonValue.Create(_serverVersion);
            if (_runtimeEnvironment is JavaRuntimeEnvironment java)
            {
                info["java"] = new JsonObject
                {
                    ["path"] = java.JavaPath,
                    ["preArgs"] = java.JavaPreArguments,
                    ["postArgs"] = java.JavaPostArguments,
                };
            }
            else
            {
                info["java"] = null;
            }
            SaveServerCore(info);
            try
            {
                Directory.CreateDirectory(_serverDirectory);
                info.Save(true);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Reads what the software keeps beyond name, version and runtime.</summary>
        protected virtual bool LoadServerCore(JsonPropertyFile info) => true;

        /// <summary>Writes what the software keeps beyond name, version and runtime.</summary>
        protected virtual void SaveServerCore(JsonPropertyFile info)
        {
        }

        public string GetSoftwareId() => SoftwareRegister.GetSoftwareContext(GetType(), true)!.GetSoftwareId();

        /// <summary>The version as the user reads it.</summary>
        public virtual string GetReadableVersion() => _serverVersion;

        /// <summary>The server's own runtime, or null when it uses the default.</summary>
        public RuntimeEnvironment? GetRuntimeEnvironment() => _runtimeEnvironment;

        public void SetRuntimeEnvironment(RuntimeEnvironment? environment) => _runtimeEnvironment = environment;

        /// <summary>The server's settings files; the first is the main one (server.properties).</summary>
        public virtual PropertyFile[] GetServerPropertyFiles() => Array.Empty<PropertyFile>();

        /// <summary>A task that installs <paramref name="version"/> into the folder; null when the
        /// software cannot.</summary>
        public abstract InstallTask? GenerateInstallServerTask(string version);

        /// <summary>A task that updates the installed version (by default, installs it again).</summary>
        public virtual InstallTask? GenerateUpdateServerTask() => GenerateInstallServerTask(_serverVersion);

        /// <summary>Marks <paramref name="version"/> as installed.</summary>
        public void OnServerVersionInstalled(string version) => ServerVersion = version;

        /// <summary>The program and arguments that start the server in <paramref name="environment"/>;
        /// null when it cannot start.</summary>
        protected abstract (string FileName, string Arguments)? GetStartCommand(RuntimeEnvironment environment);

        /// <summary>The program and arguments that start the server in <paramref name="environment"/>.</summary>
        public (string FileName, string Arguments)? CreateStartCommand(RuntimeEnvironment environment) => GetStartCommand(environment);

        /// <summary>The server's process, the same one for every run.</summary>
        public IProcess GetProcess() => GetLocalProcess();

        private ILocalProcess GetLocalProcess()
        {
            if (_process is not null)
                return _process;
            Func<ILocalProcess> factory = WTServer.LocalProcessFactory ?? throw new InvalidOperationException("WTServer.LocalProcessFactory is not set.");
            lock (this)
                return _process ??= factory();
        }

        /// <summary>Starts the server in <paramref name="environment"/>; false when it runs already
        /// or cannot start.</summary>
        public bool RunServer(RuntimeEnvironment environment)
        {
            ILocalProcess process = GetLocalProcess();
            if (process.IsAlive)
                return false;
            BeforeRunServer?.Invoke(this, EventArgs.Empty);
            var command = GetStartCommand(environment);
            if (command is null)
                return false;
            return process.StartProcess(command.Value.FileName, command.Value.Arguments, _serverDirectory);
        }

        /// <summary>Asks the server to stop (the stop command), or ends its process at once with
        /// <paramref name="force"/>.</summary>
        public void StopServer(bool force)
        {
            ILocalProcess? process = _process;
            if (process is null || !process.IsAlive)
                return;
            if (force)
                process.Kill();
            else
                process.InputCommand(GetStopCommand());
        }

        protected virtual string GetStopCommand() => "stop";
    }
}
