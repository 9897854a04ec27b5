/*
 * Integration tests for the server core: saving and loading server folders, importing the older
 * key=value server.info format, building each server software's start command line, downloading
 * with hash checks and retries, and editing .properties and YAML files. The static constructor
 * registers six server software types before any test runs, because loading a server and importing
 * old info both look up the software id in that register. Each test works in its own temp folder
 * from NewDirectory. The start test swaps WTServer.LocalProcessFactory for a recording fake, so no
 * real Java process is launched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LorriVo.Core;
using LorriVo.Core.Property;
using LorriVo.Core.Runtime;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Servers;
using Xunit;

namespace LorriVo.Tests
{
    /// <summary>
    /// xUnit runs classes in the same collection one after another; this class changes the static
    /// WTServer.LocalProcessFactory, which must not be shared with tests running in parallel.
    /// </summary>
    [Collection("ServerProcesses")]
    public class CoreTests
    {
        static CoreTests()
        {
            // Wait blocks on each registration, so all six software types are registered before
            // the first test body runs.
            foreach (var software in new Core.Software.ISoftwareContext[] { JavaDedicated.Software, Forge.Software, CustomJarServer.Software, Paper.Software, Spigot.Software, BedrockDedicated.Software })
                SoftwareRegister.TryRegisterServerSoftwareAsync(software).Wait();
        }

        internal static string NewDirectory()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call creates a distinct,
            // empty folder under the temp path.
            string path = Path.Combine(Path.GetTempPath(), "lorrivo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void SavedServerLoadsBackWithItsSettings()
        {
            string directory = NewDirectory();
            var server = Server.CreateServer<JavaDedicated>(directory);
            server.ServerName = "Survival";
            server.OnServerVersionInstalled("1.20.1");
            server.SetRuntimeEnvironment(new JavaRuntimeEnvironment("/opt/java/bin/java", "-Xmx2G", "nogui"));
            // The dotted key addresses a nested value inside the server's info JSON.
            server.ServerInfoJson["metaTags.isRunningOnSystemStartup"] = true;
            // ServerMetaTag reads and writes through the given server, so this list is saved with
            // the server.
            new ServerMetaTag(server).ActiveScheduledTasks = new[] { "Backup", "Restart" };
            Assert.True(server.SaveServer());

            // The loaded object must be the same concrete type, chosen from the saved software id
            // "javaDedicated".
            var loaded = Assert.IsType<JavaDedicated>(Server.LoadServer(directory));
            Assert.Equal("Survival", loaded.ServerName);
            Assert.Equal("1.20.1", loaded.ServerVersion);
            Assert.Equal("javaDedicated", loaded.GetSoftwareId());
            var java = Assert.IsType<JavaRuntimeEnvironment>(loaded.GetRuntimeEnvironment());
            Assert.Equal("/opt/java/bin/java", java.JavaPath);
            Assert.True(loaded.ServerInfoJson["metaTags.isRunningOnSystemStartup"]!.GetValue<bool>());
            Assert.Equal(new[] { "Backup", "Restart" }, new ServerMetaTag(loaded).ActiveScheduledTasks);

            // Replacing the info file with an unregistered software id makes loading throw, while
            // a folder with no info file loads as null.
            File.WriteAllText(Path.Combine(directory, Server.ServerInfoFileName), "{\"software\":\"unknown\"}");
            Assert.Throws<ServerSoftwareIsNotRegisteredException>(() => Server.LoadServer(directory));
            Assert.Null(Server.LoadServer(NewDirectory()));
        }

        [Fact]
        public void OldServerInfoLoadsWithTheSoftwareAndKeysItNames()
        {
            // Writes the old-format lines, converts them with UpgradeOldServerInfo, then loads the
            // folder; the null-forgiving operator relies on the conversion having produced a
            // loadable server.
            static Server Import(params string[] lines)
            {
                string directory = NewDirectory();
                File.WriteAllLines(Path.Combine(directory, "server.info"), lines);
                StaticResources.UpgradeOldServerInfo(Path.Combine(directory, "server.info"));
                return Server.LoadServer(directory)!;
            }

            // The memory values, in megabytes, become the -Xms and -Xmx pre-arguments, and "nogui"
            // is expected as the post-argument.
            var vanilla = Assert.IsType<JavaDedicated>(Import("server-version-type=vanilla", "server-version=1.20.4", "server-memory-min=1024", "server-memory-max=2048"));
            Assert.Equal("1.20.4", vanilla.ServerVersion);
            Assert.Equal("-Xms1024M -Xmx2048M", Assert.IsType<JavaRuntimeEnvironment>(vanilla.GetRuntimeEnvironment()).JavaPreArguments);
            Assert.Equal("nogui", Assert.IsType<JavaRuntimeEnvironment>(vanilla.GetRuntimeEnvironment()).JavaPostArguments);
            // server-version-type picks the software: "vanillabedrock" gives BedrockDedicated and
            // "spigot_git" gives Spigot.
            Assert.IsType<BedrockDedicated>(Import("server-version-type=vanillabedrock", "server-version=1.21.50.07"));
            Assert.IsType<Spigot>(Import("server-version-type=spigot_git", "server-version=1.20.4", "spigot-build-version=4100"));
            // For paper and forge, the readable version joins the game version and the build with
            // a hyphen, for example "1.20.4" and "496" give "1.20.4-496".
            Assert.Equal("1.20.4-496", Import("server-version-type=paper", "server-version=1.20.4", "paper-build-version=496").GetReadableVersion());
            Assert.Equal("1.20.1-47.3.0", Import("server-version-type=forge", "server-version=1.20.1", "forge-build-version=47.3.0").GetReadableVersion());
        }

        /// <summary>
        /// A fake process that records the start call, typed commands and kill without running
        /// anything; its event accessors are empty, so handlers are dropped and never raised.
        /// </summary>
        private sealed class RecordingProcess : ILocalProcess
        {
            public readonly List<string> Inputs = new List<string>();
            public (string FileName, string Arguments, string Directory)? Started;
            public bool Killed;

            public int Id => 1;
            /// <summary>
            /// Alive from StartProcess until Kill; the second RunServer call below depends on this.
            /// </summary>
            public bool IsAlive => Started is not null && !Killed;
            public DateTime StartTime => DateTime.Now;
            public event EventHandler? ProcessStarted { add { } remove { } }
            public event EventHandler? ProcessEnded { add { } remove { } }
            public event MessageReceivedEventHandler? MessageReceived { add { } remove { } }
            public void InputCommand(string command) => Inputs.Add(command);
            public bool StartProcess(string fileName, string arguments, string workingDirectory)
            {
                Started = (fileName, arguments, workingDirectory);
                return true;
            }
            public void Kill() => Killed = true;
            public System.Diagnostics.Process? AsCLRProcess() => null;
        }

        [Fact]
        public void ServersStartWithTheCommandLineOfTheirSoftware()
        {
            // The factory is static, so every server created after this line in the process gets a
            // RecordingProcess.
            WTServer.LocalProcessFactory = () => new RecordingProcess();
            var vanilla = Server.CreateServer<JavaDedicated>(NewDirectory());
            bool raised = false;
            vanilla.BeforeRunServer += (_, _) => raised = true;
            // Expected command line: pre-arguments, -jar with the quoted "minecraft_server.jar",
            // then post-arguments, run in the server folder.
            Assert.True(vanilla.RunServer(new JavaRuntimeEnvironment("java", "-Xmx1G", "nogui")));
            var process = (RecordingProcess)vanilla.GetProcess();
            Assert.True(raised);
            Assert.Equal(("java", "-Xmx1G -jar \"minecraft_server.jar\" nogui", vanilla.ServerDirectory), process.Started);
            // The recorded process is still alive, so starting again is expected to be refused.
            Assert.False(vanilla.RunServer(RuntimeEnvironment.JavaDefault));
            // A normal stop sends "stop" as console input; a forced stop kills the process.
            vanilla.StopServer(false);
            Assert.Equal(new[] { "stop" }, process.Inputs);
            vanilla.StopServer(true);
            Assert.True(process.Killed);

            string forgeDirectory = NewDirectory();
            File.WriteAllText(Path.Combine(forgeDirectory, Server.ServerInfoFileName), "{\"software\":\"forge\",\"version\":\"1.20.1\",\"forge-version\":\"47.1.0\"}");
            // For Forge 1.20.1-47.1.0 the test expects this argument file under libraries to be
            // passed as "@file" in place of "-jar".
            string argumentFile = "libraries/net/minecraftforge/forge/1.20.1-47.1.0/unix_args.txt";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(forgeDirectory, argumentFile))!);
            File.WriteAllText(Path.Combine(forgeDirectory, argumentFile), "-cp x");
            var forge = Assert.IsType<Forge>(Server.LoadServer(forgeDirectory));
            Assert.Equal("1.20.1-47.1.0", forge.GetReadableVersion());
            Assert.True(forge.RunServer(new JavaRuntimeEnvironment("java", "-Xmx1G", "nogui")));
            Assert.Equal($"-Xmx1G @{argumentFile} nogui", ((RecordingProcess)forge.GetProcess()).Started!.Value.Arguments);

            var custom = Server.CreateServer<CustomJarServer>(NewDirectory());
            // A full path inside the server folder is kept as the bare file name "run.jar", but
            // the start command uses the full quoted path; the empty pre- and post-arguments add
            // no extra text.
            custom.SetFilename(Path.Combine(custom.ServerDirectory, "run.jar"));
            Assert.Equal("run.jar", custom.Filename);
            Assert.True(custom.RunServer(new JavaRuntimeEnvironment("java", string.Empty, string.Empty)));
            Assert.Equal($"-jar \"{Path.Combine(custom.ServerDirectory, "run.jar")}\"", ((RecordingProcess)custom.GetProcess()).Started!.Value.Arguments);
        }

        [Fact]
        public async Task InstallTaskDownloadsChecksAndReportsItsSteps()
        {
            // 200000 bytes of a repeating 0 to 255 pattern, served for every request.
            byte[] content = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
            int port = new Random().Next(20000, 40000);
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Answers each request with the whole content until listener.Stop makes
            // GetContextAsync throw, which ends the loop.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    context.Response.ContentLength64 = content.Length;
                    await context.Response.OutputStream.WriteAsync(content, 0, content.Length);
                    context.Response.Close();
                }
            });
            var server = Server.CreateServer<JavaDedicated>(NewDirectory());
            string target = Path.Combine(server.ServerDirectory, "file.bin");
            // The SHA-1 of the served content is the hash a correct download must match.
            byte[] hash = SHA1.Create().ComputeHash(content);
            var statuses = new List<Type>();
            int validateFailures = 0;
            // Builds an install task whose single step downloads the file to target and checks it
            // against expected; InstallPercentage is expected to reach 100 when it finishes.
            InstallTask Make(byte[] expected) => new InstallTask(server, "1.0", async (task, token) =>
                await task.DownloadFileAsync($"http://127.0.0.1:{port}/file.bin", target, expected, 0, 100, token));

            var good = Make(hash);
            bool finished = false;
            good.StatusChanged += (s, _) => statuses.Add(((InstallTask)s!).Status!.GetType());
            good.InstallFinished += (_, _) => finished = true;
            await good.StartAsync(false);
            Assert.True(finished);
            Assert.Equal(100, good.InstallPercentage);
            // The status changes must arrive in this order: preparing, downloading, validating.
            Assert.Equal(new[] { typeof(PreparingInstallStatus), typeof(DownloadStatus), typeof(ValidatingStatus) }, statuses);
            Assert.Equal(content, File.ReadAllBytes(target));

            byte[] wrong = (byte[])hash.Clone();
            // Flipping every bit of the first byte guarantees a mismatch, and the handler sees the
            // real hash as ActualFileHash.
            wrong[0] ^= 0xFF;
            var bad = Make(wrong);
            bool failed = false;
            bad.ValidateFailed += (_, e) =>
            {
                validateFailures++;
                Assert.Equal(hash, e.ActualFileHash);
                // Retrying once and then cancelling gives exactly two validation failures, after
                // which InstallFailed is raised.
                if (validateFailures == 1) e.Retry(); else e.Cancel();
            };
            bad.InstallFailed += (_, _) => failed = true;
            await bad.StartAsync(false);
            Assert.True(failed);
            Assert.Equal(2, validateFailures);
            listener.Stop();
        }

        [Fact]
        public void PropertyFilesKeepCommentsAndNestedKeys()
        {
            string directory = NewDirectory();
            string path = Path.Combine(directory, "server.properties");
            File.WriteAllText(path, "#Minecraft server properties\nmotd=A\\u00e9 server\nserver-port = 25565\n");
            var properties = new JavaPropertyFile(path);
            Assert.Equal("A\u00e9 server", properties["motd"]);
            Assert.Equal("25565", properties["server-port"]);
            properties["enable-query"] = "true";
            // Setting a key to null removes it from the file.
            properties["server-port"] = null;
            properties.Save(false);
            // On save the comment line stays, the removed key disappears, the new key is appended,
            // and é is written back as an escape with uppercase hex.
            Assert.Equal("#Minecraft server properties\nmotd=A\\u00E9 server\nenable-query=true\n", File.ReadAllText(path));

            string yml = Path.Combine(directory, "spigot.yml");
            // Nested YAML keys are reached with dotted paths such as "settings.debug".
            File.WriteAllText(yml, "settings:\n  debug: false\n  restart-script: ./start.sh\nconfig-version: 12\n");
            var yaml = new YamlPropertyFile(yml);
            Assert.False(yaml["settings.debug"]!.GetValue<bool>());
            yaml["settings.restart-script"] = System.Text.Json.Nodes.JsonValue.Create("lorrivo --restart-server");
            yaml.Save(true);
            var reread = new YamlPropertyFile(yml);
            Assert.Equal("lorrivo --restart-server", reread["settings.restart-script"]!.GetValue<string>());
            // After saving and reading the file again, the untouched integer comes back as a long.
            Assert.Equal(12, reread["config-version"]!.GetValue<long>());
        }
    }
}
