/*
 * Integration tests that run the server, modpack and dynamic DNS code through whole network jobs.
 * The jobs covered are listing versions, installing and updating each software type, starting one
 * server and querying it, installing modpacks from two providers, and updating DNS records. The
 * static constructor sets the cache path and registers eleven software contexts before any test
 * member runs. Each test works in directories taken from NewDirectory. InstallAsync is the shared
 * way to run an install task and learn whether it reported completion.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LorriVo.Core;
using LorriVo.Core.Runtime;
using LorriVo.Core.Software;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Forms;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.GUI.Utils.DDNS;
using LorriVo.Windows.GUI.Utils.GameSpy4;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Servers;
using LorriVo.Windows.Servers.Modpacks;
using Xunit;
using static LorriVo.Tests.CoreTests;

namespace LorriVo.Tests
{
    /// <summary>The jobs that reach outside services, against the stand-ins that
    /// stubs/services/start starts (see README).</summary>
    [Collection("ServerProcesses")]
    public class ServiceTests
    {
        /// <summary>
        /// Shared runtime passed to RunServer and CreateStartCommand; the Forge assertion below
        /// expects the start arguments to end with the trailing "nogui" given here.
        /// </summary>
        private static readonly JavaRuntimeEnvironment Java = new JavaRuntimeEnvironment("java", string.Empty, "nogui");

        /// <summary>
        /// A static constructor cannot await, so each registration is blocked on with Wait; it runs
        /// once, before the first test touches the class.
        /// </summary>
        static ServiceTests()
        {
            WTCore.CachePath = NewDirectory();
            // The order of this array is only the order of registration; every software type used
            // by the tests below must appear here.
            foreach (ISoftwareContext software in new ISoftwareContext[] { JavaDedicated.Software, Paper.Software, Spigot.Software, CraftBukkit.Software,
                Forge.Software, NeoForge.Software, Fabric.Software, Quilt.Software, BedrockDedicated.Software, PowerNukkit.Software, ModpackServer.Software })
                SoftwareRegister.TryRegisterServerSoftwareAsync(software).Wait();
        }

        /// <summary>
        /// The handler is attached before StartAsync so a completion raised during the run is seen;
        /// a task that ends without raising InstallFinished yields false, which the tests use to
        /// detect rejected versions. A null task fails the test at once.
        /// </summary>
        private static async Task<bool> InstallAsync(InstallTask? task)
        {
            bool finished = false;
            Assert.NotNull(task);
            task!.InstallFinished += (_, _) => finished = true;
            await task.StartAsync(false);
            return finished;
        }

        [Fact]
        public async Task VanillaServerIsInstalledStartedQueriedAndStopped()
        {
            // Versions come back newest first, with the snapshot placed by release order rather
            // than by string order.
            Assert.Equal(new[] { "1.21.1", "24w14a", "1.20.4", "1.20.1" }, await JavaDedicated.Software.GetSoftwareVersionsAsync());
            var server = Server.CreateServer<JavaDedicated>(NewDirectory());
            Assert.True(await InstallAsync(server.GenerateInstallServerTask("1.20.4")));
            Assert.Equal("1.20.4", server.ServerVersion);
            // An unknown version produces a task that runs but never reports completion.
            Assert.False(await InstallAsync(server.GenerateInstallServerTask("9.9")));

            // Random.Next excludes the upper bound, so the port lies in 30000–39999.
            int queryPort = new Random().Next(30000, 40000);
            // The server reads these properties at start; max-players 7 is what both the "list"
            // reply and the query data are checked against.
            File.WriteAllText(Path.Combine(server.ServerDirectory, "server.properties"), $"enable-query=true\nquery.port={queryPort}\nmax-players=7\n");
            // A host under the reserved .invalid domain cannot resolve, so TryCreate returns null
            // instead of throwing.
            Assert.Null(GameSpyClient.TryCreate("no-such-host.invalid", queryPort));
            // Set before the first GetProcess call so the process the handlers attach to is built
            // by this factory.
            WTServer.LocalProcessFactory = () => new LocalWin32ProcessWrapper();
            // MessageReceived may fire on another thread; the blocking collection hands each
            // output line to WaitFor in order.
            var lines = new BlockingCollection<string>();
            var ended = new ManualResetEventSlim();
            server.GetProcess().MessageReceived += (_, e) => lines.Add(e.Message);
            server.GetProcess().ProcessEnded += (_, _) => ended.Set();
            // Lines that do not match are consumed and dropped. The 20-second limit applies to
            // each wait for the next line, not to the whole search, so a chatty server can keep it
            // going longer.
            void WaitFor(string text)
            {
                while (lines.TryTake(out string? line, 20000))
                    if (line.Contains(text))
                        return;
                Assert.Fail("No line with " + text);
            }
            Assert.True(server.RunServer(Java));
            WaitFor("For help, type \"help\"");
            // Sent only after the help banner, when the console accepts commands.
            server.GetProcess().InputCommand("list");
            WaitFor("There are 0 of a max of 7 players online");

            using var query = new GameSpyClient(new IPEndPoint(IPAddress.Loopback, queryPort));
            var updated = new ManualResetEventSlim();
            query.DataUpdated += (_, _) => updated.Set();
            // Up to 20 refreshes with a 250 ms wait each, about 5 seconds in all, since the first
            // UDP request may go out before the query listener is up.
            for (int i = 0; i < 20 && !updated.IsSet; i++)
            {
                query.Refresh();
                updated.Wait(250);
            }
            // "7" matches max-players written above, proving the reply comes from this server.
            Assert.Equal("7", query.Data["maxplayers"]);
            Assert.Empty(query.Players);

            server.StopServer(false);
            // ProcessEnded sets the event; a server that does not exit within 20 seconds fails the
            // test.
            Assert.True(ended.Wait(20000));
        }

        [Fact]
        public async Task EachSoftwareInstallsTheServerItStartsFrom()
        {
            string paperDirectory = NewDirectory(), paperJar = Path.Combine(paperDirectory, "paper.jar");
            // Build 496 is fetched directly so the update below has an older build to replace.
            byte[] build496 = await WTCore.HttpClient.GetByteArrayAsync($"{Paper.ApiAddress}/versions/1.20.4/builds/496/downloads/paper-1.20.4-496.jar");
            File.WriteAllBytes(paperJar, build496);
            // The info file marks the directory as a Paper 1.20.4 build 496 server, which
            // LoadServer turns into a Paper instance.
            File.WriteAllText(Path.Combine(paperDirectory, Server.ServerInfoFileName), "{\"software\":\"paper\",\"version\":\"1.20.4\",\"build\":496}");
            var paper = Assert.IsType<Paper>(Server.LoadServer(paperDirectory));
            Assert.Equal("1.21.1", (await Paper.Software.GetSoftwareVersionsAsync())[0]);
            Assert.True(await InstallAsync(paper.GenerateUpdateServerTask()));
            Assert.NotEqual(build496, File.ReadAllBytes(paperJar));
            Assert.True(paper.SaveServer());
            // Reloading after SaveServer proves the new build was persisted; the readable form is
            // version-build, here 1.20.4 with build 499.
            Assert.Equal("1.20.4-499", Server.LoadServer(paperDirectory)!.GetReadableVersion());

            var forge = Server.CreateServer<Forge>(NewDirectory());
            // Forge versions are listed newest first, and the install below picks 49.1.0, the
            // first entry.
            Assert.Equal(new[] { "49.1.0", "49.0.50" }, await Forge.Software.GetForgeVersionsFromMinecraftVersionAsync("1.20.4"));
            Assert.True(await InstallAsync(forge.GenerateInstallServerTask("1.20.4")));
            Assert.Equal("1.20.4-49.1.0", forge.GetReadableVersion());
            // CreateStartCommand returns a nullable value; the jar name is quoted and followed by
            // the runtime's "nogui" argument.
            Assert.EndsWith("\"forge-1.20.4-49.1.0.jar\" nogui", forge.CreateStartCommand(Java)!.Value.Arguments);
            Assert.True(File.Exists(Path.Combine(forge.ServerDirectory, "forge-1.20.4-49.1.0.jar")));
            // The installer jar must be removed once installation ends.
            Assert.False(File.Exists(Path.Combine(forge.ServerDirectory, "forge-1.20.4-49.1.0-installer.jar")));

            var neoForge = Server.CreateServer<NeoForge>(NewDirectory());
            Assert.Equal(new[] { "1.21.1", "1.20.4" }, await NeoForge.Software.GetSoftwareVersionsAsync());
            Assert.True(await InstallAsync(neoForge.GenerateInstallServerTask("1.21.1")));
            // Installing game version 1.21.1 resolves to loader 21.1.80.
            Assert.Equal("21.1.80", neoForge.NeoForgeVersion);
            Assert.True(File.Exists(Path.Combine(neoForge.ServerDirectory, "neoforge-21.1.80.jar")));

            var fabric = Server.CreateServer<Fabric>(NewDirectory());
            Assert.Equal(new[] { "1.21.1", "1.20.4", "1.20.1" }, await Fabric.Software.GetSoftwareVersionsAsync());
            Assert.True(await InstallAsync(fabric.GenerateInstallServerTask("1.21.1")));
            // Fabric's readable version is the game version followed by the loader version in
            // parentheses.
            Assert.Equal("1.21.1 (0.16.9)", fabric.GetReadableVersion());
            Assert.True(File.Exists(Path.Combine(fabric.ServerDirectory, "fabric-server-launch.jar")));

            var quilt = Server.CreateServer<Quilt>(NewDirectory());
            // Quilt takes the loader version explicitly as a second argument.
            Assert.True(await InstallAsync(quilt.GenerateInstallServerTask("1.20.4", "0.26.4")));
            Assert.Equal("0.26.4", quilt.QuiltLoaderVersion);
            Assert.True(File.Exists(Path.Combine(quilt.ServerDirectory, "quilt-server-launch.jar")));
            Assert.False(File.Exists(Path.Combine(quilt.ServerDirectory, "quilt-installer.jar")));

            Assert.Equal(new[] { "1.21.1", "1.20.4", "1.20.1" }, await Spigot.Software.GetSoftwareVersionsAsync());
            var spigot = Server.CreateServer<Spigot>(NewDirectory());
            Assert.True(await InstallAsync(spigot.GenerateInstallServerTask("1.20.4")));
            Assert.True(File.Exists(Path.Combine(spigot.ServerDirectory, "spigot.jar")));
            var craftBukkit = Server.CreateServer<CraftBukkit>(NewDirectory());
            // CraftBukkit is installed for 1.20.1, not the 1.20.4 used for Spigot.
            Assert.True(await InstallAsync(craftBukkit.GenerateInstallServerTask("1.20.1")));
            Assert.True(File.Exists(Path.Combine(craftBukkit.ServerDirectory, "craftbukkit.jar")));

            var powerNukkit = Server.CreateServer<PowerNukkit>(NewDirectory());
            Assert.Equal(new[] { "1.6.0.1-PN", "1.5.2.1-PN" }, await PowerNukkit.Software.GetSoftwareVersionsAsync());
            Assert.True(await InstallAsync(powerNukkit.GenerateInstallServerTask("1.6.0.1-PN")));
            Assert.True(File.Exists(Path.Combine(powerNukkit.ServerDirectory, "powernukkit.jar")));

            var bedrock = Server.CreateServer<BedrockDedicated>(NewDirectory());
            Assert.Equal(new[] { "1.21.50.07" }, await BedrockDedicated.Software.GetSoftwareVersionsAsync());
            // Written before installing to check that an install leaves an existing properties
            // file alone.
            File.WriteAllText(Path.Combine(bedrock.ServerDirectory, "server.properties"), "server-name=Kept\n");
            Assert.False(await InstallAsync(bedrock.GenerateInstallServerTask("1.21.40.01")));
            Assert.True(await InstallAsync(bedrock.GenerateInstallServerTask("1.21.50.07")));
            Assert.True(File.Exists(Path.Combine(bedrock.ServerDirectory, "bedrock_server")));
            // The file still holds exactly what was written before both installs.
            Assert.Equal("server-name=Kept\n", File.ReadAllText(Path.Combine(bedrock.ServerDirectory, "server.properties")));
        }

        [Fact]
        public async Task ModpacksAreFoundAndInstalledFromBothSites()
        {
            // Invariant culture keeps provider text independent of the machine's culture.
            var localization = new FileLocalizationProvider(CultureInfo.InvariantCulture);
            IModpackProvider curseForge = ModpackProviders.CreateCurseForgeProvider(localization);
            IModpackCategory technology = (await curseForge.GetModpackCategoriesAsync()).Single(c => c.Name == "Technology");
            IProvidedModpackInfo techPack = Assert.Single((await curseForge.GetModpacksAsync(technology, null)).Modpacks);
            Assert.Equal("Stand-in Tech Pack", techPack.Name);
            // A search string with no matches yields an empty list, not an error.
            Assert.Empty((await curseForge.GetModpacksAsync(null, "no such pack")).Modpacks);
            IProvidedModpackFileInfo[] files = (await curseForge.GetModpackVersionsAsync(techPack)).Files;
            // Files are listed newest first, so files[0] is "Tech Pack 1.1".
            Assert.Equal(new[] { "Tech Pack 1.1", "Tech Pack 1.0" }, files.Select(f => f.Name));

            var server = Server.CreateServer<ModpackServer>(NewDirectory());
            Assert.True(await InstallAsync(server.GenerateInstallServerTask(curseForge, files[0])));
            // A modpack server wraps an inner server whose type is chosen from the pack; this pack
            // needs Forge 49.1.0.
            var forge = Assert.IsType<Forge>(server.InnerServer);
            Assert.Equal("49.1.0", forge.ForgeVersion);
            // The file name is passed as the assertion message so a failure names the missing
            // file.
            foreach (string file in new[] { "mods/pipes-1.1.jar", "mods/machines-2.1.jar", "config/modpack.txt", "forge-1.20.4-49.1.0.jar" })
                Assert.True(File.Exists(Path.Combine(server.ServerDirectory, file)), file);

            IModpackProvider modrinth = ModpackProviders.CreateModrinthProvider(localization);
            Assert.Contains(await modrinth.GetModpackCategoriesAsync(), c => c.Name == "magic");
            IProvidedModpackInfo magic = Assert.Single((await modrinth.GetModpacksAsync(null, "magic")).Modpacks);
            IProvidedModpackFileInfo magicFile = Assert.Single((await modrinth.GetModpackVersionsAsync(magic)).Files);
            server = Server.CreateServer<ModpackServer>(NewDirectory());
            Assert.True(await InstallAsync(server.GenerateInstallServerTask(modrinth, magicFile)));
            Assert.Equal("0.16.9", Assert.IsType<Fabric>(server.InnerServer).LoaderVersion);
            // Checks the mod file's content, not only its presence.
            Assert.Equal("Stand-in mod mana-1.2.0.jar\n", File.ReadAllText(Path.Combine(server.ServerDirectory, "mods/mana-1.2.0.jar")));
        }

        [Fact]
        public async Task DynamicDnsRecordsAreUpdatedAfterSigningIn()
        {
            // The external address lookup answers with loopback in this test setup.
            Assert.Equal(IPAddress.Loopback, NetworkHelper.UpdateExternalAddress());

            using (var noIp = new NoIPClient())
            {
                // A wrong password returns false rather than throwing.
                Assert.False(await noIp.Register("player@example.com", "wrong"));
                Assert.True(await noIp.Register("player@example.com", "stand-in"));
                Assert.Equal(new[] { "mc.ddns.net", "lobby.hopto.org" }, await noIp.GetHosts());
                Assert.True(await noIp.SyncAddressAsync("mc.ddns.net", IPAddress.Parse("203.0.113.5")));
                // A null address is reported as a failed sync.
                Assert.False(await noIp.SyncAddressAsync("mc.ddns.net", null));
            }
            // A sync that ends cancelled, as a timed-out request does, counts as a failed update.
            MethodInfo catchResult = typeof(MainWindow).GetMethod("CatchExceptionAndReturnResult", BindingFlags.Static | BindingFlags.NonPublic)!.MakeGenericMethod(typeof(bool));
            // The static method is invoked with a null target, and the object it returns is cast
            // back to Task<bool> before awaiting.
            Assert.False(await (Task<bool>)catchResult.Invoke(null, new object[] { Task.FromCanceled<bool>(new CancellationToken(true)) })!);

            using (var cloudflare = new CloudflareClient("stand-in-token", "*"))
            {
                Assert.Equal(new[] { "zone1" }, await cloudflare.GetZoneIdsAsync());
                // Records come back as (host name, record id) pairs.
                Assert.Equal(new[] { ("mc.example.com", "rec1") }, await cloudflare.GetRecordInZoneAsync("zone1"));
                Assert.True(await cloudflare.UpdateRecordAsync("zone1", "rec1", "mc.example.com", IPAddress.Parse("198.51.100.7")));
                // An unknown record id returns false.
                Assert.False(await cloudflare.UpdateRecordAsync("zone1", "missing", "mc.example.com", IPAddress.Parse("198.51.100.7")));
            }
            // Unlike the No-IP client, rejected credentials here surface as an
            // HttpRequestException from the first request.
            using (var wrongKey = new CloudflareClient("wrong", "player@example.com"))
                await Assert.ThrowsAsync<HttpRequestException>(async () => await wrongKey.GetZoneIdsAsync());
        }
    }
}
