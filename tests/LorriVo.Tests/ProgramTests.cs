using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LorriVo.Core;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.Scheduling;
using LorriVo.Windows.Scheduling.Executors;
using LorriVo.Windows.GUI.Utils.GameSpy4;
using LorriVo.Windows.Language;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Servers.Modpacks;
using Xunit;

namespace LorriVo.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ServerProcessHandsOnInputAndRaisesOutputAndErrorLines()
        {
            var process = new LocalWin32ProcessWrapper();
            var lines = new ConcurrentQueue<(string Text, bool IsError)>();
            using var ended = new ManualResetEventSlim();
            process.MessageReceived2 += (sender, e) => lines.Enqueue((e.Message.ToString(), e.IsError));
            process.ProcessEnded += (sender, e) => ended.Set();

            Assert.True(process.StartProcess("/bin/sh", "-c \"read line; echo got $line; echo oops 1>&2\"", Path.GetTempPath()));
            process.InputCommand("stop");

            Assert.True(ended.Wait(10000));
            Assert.Contains(("got stop", false), lines);
            Assert.Contains(("oops", true), lines);
            Assert.False(process.IsAlive);
            Assert.False(process.StartProcess("/nonexistent/program", string.Empty, Path.GetTempPath()));
        }

        [Fact]
        public void ConsoleCommandTaskSendsItsCommandsToTheServer()
        {
            SoftwareRegister.TryRegisterServerSoftwareAsync(JavaDedicated.Software).Wait();
            Server server = Server.CreateServer<JavaDedicated>(CoreTests.NewDirectory());
            var process = new LocalWin32ProcessWrapper();
            var lines = new ConcurrentQueue<string>();
            using var ended = new ManualResetEventSlim();
            process.MessageReceived2 += (sender, e) => lines.Enqueue(e.Message.ToString());
            process.ProcessEnded += (sender, e) => ended.Set();
            Assert.True(process.StartProcess("/bin/sh", "-c \"read a; read b; echo $a/$b\"", server.ServerDirectory));

            new ConsoleCommandTaskExecutor { Commands = new[] { "say hi", "save-all" } }.Run(new ServerRuntimeObject(server), process);

            Assert.True(ended.Wait(10000));
            Assert.Equal("say hi/save-all", Assert.Single(lines));
        }

        [Fact]
        public void EnglishTextsCoverEveryKeyTheWindowsAskFor()
        {
            ResourcesData english = Resources.GetLanguageResources().Single(resource => resource.Culture.Name == "en-US");
            var provider = new FileLocalizationProvider(english.Culture);
            provider.Initialize(english.OpenResourceStream);
            string source = Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location)!;
            while (!File.Exists(Path.Combine(source, "src", "LorriVo.Windows.csproj")))
                source = Path.GetDirectoryName(source)!;
            string[] builtFiles = Directory.GetFiles(Path.Combine(source, "src"), "*.cs", SearchOption.AllDirectories)
                .Where(file => !file.Contains("/obj/") && !Regex.IsMatch(file, @"\.2\.cs$|LogView2|LogView\.3|Stylers|FontIconStorer|ThemedNormalWindow|ControlHelper|ButtonBase")).ToArray();

            var missing = builtFiles.SelectMany(file => Regex.Matches(File.ReadAllText(file), @"(?:[Pp]rovider|localization\w*|lp)\[""([a-z][a-z0-9_.]*)""\s*[\],]")
                .Cast<Match>().Select(match => match.Groups[1].Value))
                .Where(key => !provider.TryGetValue(key, out _)).Distinct().ToArray();

            Assert.Empty(missing);
        }

        [Fact]
        public void PlayerListQueryShakesHandsThenAsksWithTheChallengeToken()
        {
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            server.Client.ReceiveTimeout = 5000;
            var client = new GameSpyClient((IPEndPoint)server.Client.LocalEndPoint);
            try
            {
                client.Connect();
                IPEndPoint from = null!;
                Assert.Equal(new byte[] { 0xFE, 0xFD, 0x09, 0, 0, 0, 1 }, server.Receive(ref from));

                byte[] challenge = new byte[] { 0x09, 0, 0, 0, 1 }.Concat(Encoding.ASCII.GetBytes("12345\0")).ToArray();
                server.Send(challenge, challenge.Length, from);
                Thread.Sleep(300);
                client.Refresh();

                Assert.Equal(new byte[] { 0xFE, 0xFD, 0x00, 0, 0, 0, 1, 0, 0, 0x30, 0x39, 0, 0, 0, 0 }, server.Receive(ref from));
            }
            finally
            {
                client.Dispose();
            }
        }

        [Fact]
        public void ModrinthPackNamesItsLoaderAndTheModsAServerNeeds()
        {
            string path = Path.Combine(CoreTests.NewDirectory(), "pack.mrpack");
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("modrinth.index.json").Open()))
            {
                writer.Write(@"{""name"":""Pack"",""versionId"":""2.0"",
                    ""dependencies"":{""minecraft"":""1.20.1"",""fabric-loader"":""0.15.0""},
                    ""files"":[{""path"":""mods/a.jar"",""downloads"":[""http://localhost/a.jar""],""hashes"":{""sha1"":""ab""}},
                               {""path"":""mods/client.jar"",""downloads"":[],""env"":{""server"":""unsupported""}}]}");
            }

            ModpackManifest manifest = ModpackManifest.Read(path);

            Assert.Equal(("1.20.1", "fabric", "0.15.0"), (manifest.MinecraftVersion, manifest.Loader, manifest.LoaderVersion));
            Assert.Equal("mods/a.jar", Assert.Single(manifest.Files).Path);
        }

        [Fact]
        public void ExternalAddressComesFromTheCheckService()
        {
            string prefix = $"http://127.0.0.1:{new Random().Next(40000, 50000)}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.ASCII.GetBytes("203.0.113.7\n");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            string oldUrl = NetworkHelper.ExternalAddressCheckUrl;
            NetworkHelper.ExternalAddressCheckUrl = prefix;
            try
            {
                Assert.Equal(IPAddress.Parse("203.0.113.7"), NetworkHelper.UpdateExternalAddress());
            }
            finally
            {
                NetworkHelper.ExternalAddressCheckUrl = oldUrl;
            }
        }

        [Fact]
        public void TruncatingAServerFolderKeepsTheFolder()
        {
            string directory = CoreTests.NewDirectory();
            File.WriteAllText(Path.Combine(directory, "server.properties"), "motd=x");
            Directory.CreateDirectory(Path.Combine(directory, "world", "region"));

            ShellHelper.TruncateDirectory(directory, false);

            Assert.True(Directory.Exists(directory));
            Assert.Empty(Directory.GetFileSystemEntries(directory));
        }

        [Fact]
        public void BuiltInEnglishTextsFillTheirPlaceholders()
        {
            ResourcesData english = Resources.GetLanguageResources().Single(resource => resource.Culture.Name == "en-US");
            var provider = new FileLocalizationProvider(english.Culture);
            provider.Initialize(english.OpenResourceStream);

            Assert.Equal("Status", provider["main_window.page.status"]);
            Assert.Equal("CPU usage: 12%", provider["main_window.system_box_inner.cpu_usage", 12]);
        }
    }
}
