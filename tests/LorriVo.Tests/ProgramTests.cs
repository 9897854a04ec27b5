/*
 * Tests run the program's pieces on Linux. The server process wrapper is driven through /bin/sh,
 * and so is the console command executor. The scheduled-task wizard is stepped through its private
 * page handler by reflection. The source tree is scanned for localization keys, which are then
 * checked against the built-in English texts. The query client talks to a local UDP socket, and
 * the external address lookup talks to a local HTTP listener. EnglishProvider is shared by the
 * text and wizard tests, and the key scan resolves array-based keys through ArrayItems.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LorriVo.Core;
using LorriVo.Core.Software;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.Scheduling;
using LorriVo.Windows.Scheduling.Executors;
using LorriVo.Windows.Scheduling.Helpers;
using LorriVo.Windows.Scheduling.Tasks;
using LorriVo.Windows.GUI.Forms;
using LorriVo.Windows.GUI.Utils.GameSpy4;
using LorriVo.Windows.Language;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Servers.Modpacks;
using Xunit;

namespace LorriVo.Tests
{
    public class ProgramTests
    {
        /// <summary>The program's built-in English texts.</summary>
        private static FileLocalizationProvider EnglishProvider()
        {
            // Single throws unless exactly one language resource is named en-US, so a missing or
            // doubled English resource fails every test that uses this helper.
            ResourcesData english = Resources.GetLanguageResources().Single(resource => resource.Culture.Name == "en-US");
            var provider = new FileLocalizationProvider(english.Culture);
            // The provider reads its texts through the resource's stream opener. It is returned
            // without being registered globally; only one test registers it.
            provider.Initialize(english.OpenResourceStream);
            return provider;
        }

        [Fact]
        public void ServerProcessHandsOnInputAndRaisesOutputAndErrorLines()
        {
            var process = new LocalWin32ProcessWrapper();
            var lines = new ConcurrentQueue<(string Text, bool IsError)>();
            using var ended = new ManualResetEventSlim();
            process.MessageReceived2 += (sender, e) => lines.Enqueue((e.Message.ToString(), e.IsError));
            process.ProcessEnded += (sender, e) => ended.Set();

            // The script blocks on one input line, echoes it with a prefix on stdout, then writes
            // to stderr, so input, output and error lines are all exercised before the process
            // ends.
            Assert.True(process.StartProcess("/bin/sh", "-c \"read line; echo got $line; echo oops 1>&2\"", Path.GetTempPath()));
            // Sent after the start; the script's read waits until this line arrives.
            process.InputCommand("stop");

            // Lines are checked only after the end event fires, and the test waits for it for at
            // most ten seconds.
            Assert.True(ended.Wait(10000));
            Assert.Contains(("got stop", false), lines);
            Assert.Contains(("oops", true), lines);
            Assert.False(process.IsAlive);
            // A missing program must make StartProcess return false rather than throw.
            Assert.False(process.StartProcess("/nonexistent/program", string.Empty, Path.GetTempPath()));
        }

        [Fact]
        public void ConsoleCommandTaskSendsItsCommandsToTheServer()
        {
            // Registered and waited on first, because the server created next is of this software
            // type.
            SoftwareRegister.TryRegisterServerSoftwareAsync(JavaDedicated.Software).Wait();
            Server server = Server.CreateServer<JavaDedicated>(CoreTests.NewDirectory());
            var process = new LocalWin32ProcessWrapper();
            var lines = new ConcurrentQueue<string>();
            using var ended = new ManualResetEventSlim();
            process.MessageReceived2 += (sender, e) => lines.Enqueue(e.Message.ToString());
            process.ProcessEnded += (sender, e) => ended.Set();
            // Two lines are read and printed joined by a slash, so one output line proves that
            // both commands arrived and in which order.
            Assert.True(process.StartProcess("/bin/sh", "-c \"read a; read b; echo $a/$b\"", server.ServerDirectory));

            new ConsoleCommandTaskExecutor { Commands = new[] { "say hi", "save-all" } }.Run(new ServerRuntimeObject(server), process);

            Assert.True(ended.Wait(10000));
            // Assert.Single also fails if the commands produced any extra output line.
            Assert.Equal("say hi/save-all", Assert.Single(lines));
        }

        [Fact]
        public void EditingAMessageTaskInItsWizardSavesTheNewFiltersOnTheSameTask()
        {
            ScheduledTaskTypeRegister.RegisterScheduledTaskType(typeof(MessageFilterScheduledTask));
            TaskExecutorTypeRegister.RegisterTaskExecutorType(typeof(StopServerTaskExecutor));
            FileLocalizationProvider provider = EnglishProvider();
            // A fresh GUID in the name keeps runs from colliding on the same task file.
            var task = ScheduledTask.Create<MessageFilterScheduledTask>("edit" + Guid.NewGuid().ToString("N"), "", new StopServerTaskExecutor());
            task.MainFilterPattern = "old";
            task.ExtraFilterPatterns = "message:old";
            // The task file's folder may not exist yet; creating it lets Save write the file.
            Directory.CreateDirectory(Path.GetDirectoryName(task.Name.GetTaskFilePath())!);
            task.Save(true);

            // The existing task is passed in, and the Assert.Same below checks that the wizard
            // edits that object instead of making a new one.
            using var wizard = new ScheduledTaskCreatingWizard(null!, provider, task, false);
            // Reading Handle creates the window before its private fields are set.
            _ = wizard.Handle;
            ((ConcreteUI.Controls.TextBox)ElementTests.Field(wizard, "taskMainFilterBox")!).Text = @"\[Server\] (?<who>\w+) joined";
            ((ConcreteUI.Controls.TextBox)ElementTests.Field(wizard, "taskExtraFilterBox")!).Text = "message:.*joined\nwho:St.*";
            // NextPageButton_Click is private, so it is called by reflection with a null sender
            // and default event arguments; three calls step through to the end of the wizard.
            MethodInfo next = typeof(ScheduledTaskCreatingWizard).GetMethod("NextPageButton_Click", BindingFlags.Instance | BindingFlags.NonPublic)!;
            for (int i = 0; i < 3; i++)
                next.Invoke(wizard, new object?[] { null, default(ConcreteUI.Controls.MouseInteractEventArgs) });

            Assert.Same(task, wizard.Result);
            var saved = (MessageFilterScheduledTask)ScheduledTask.Load(task.Name.GetTaskFilePath());
            var runtime = new ServerRuntimeObject(null!);
            // Steve passes the extra who:St.* filter and Alex fails it, so the edited filters
            // reached the saved file.
            Assert.True(saved.DoMessageCheck(runtime, "[Server] Steve joined"));
            Assert.False(saved.DoMessageCheck(runtime, "[Server] Alex joined"));

            // The trailing newline goes through a save and a reload, and the reloaded task must
            // still report a filter count of 2.
            saved.ExtraFilterPatterns = "who:St.*\n";
            saved.Save(true);
            Assert.Equal(2, ((MessageFilterScheduledTask)ScheduledTask.Load(task.Name.GetTaskFilePath())).FilterCount);
            // Deleted so that repeated runs leave no task files behind.
            File.Delete(task.Name.GetTaskFilePath());
        }

        [Fact]
        public void RunsListOfANewTaskShowsEveryTriggerAboveItsBoxAndADelayIsSavedWithAUnit()
        {
            // The trigger box should list all five types, since its dropdown height is compared
            // with the item count below.
            foreach (Type type in new[] { typeof(ServerStartedScheduledTask), typeof(ServerStoppedScheduledTask), typeof(AfterStartedScheduledTask), typeof(SystemTimeScheduledTask), typeof(MessageFilterScheduledTask) })
                ScheduledTaskTypeRegister.RegisterScheduledTaskType(type);
            TaskExecutorTypeRegister.RegisterTaskExecutorType(typeof(StopServerTaskExecutor));
            FileLocalizationProvider provider = EnglishProvider();
            LocalizationProviders.RegisterProvider(provider, false);
            using var wizard = new ScheduledTaskCreatingWizard(null!, provider);
            _ = wizard.Handle;
            // The wizard is laid out before the box bounds are read.
            wizard.TriggerResize();
            var box = (ConcreteUI.Controls.ComboBox)ElementTests.Field(wizard, "taskTriggerBox")!;

            // A left-button release five units inside the box's top-left corner opens its dropdown
            // as an overlay element.
            box.OnMouseUp(new ConcreteUI.Controls.MouseInteractEventArgs(new System.Drawing.PointF(box.Left + 5, box.Top + 5), System.Windows.Forms.MouseButtons.Left));

            var list = wizard.GetOverlayElements().OfType<ConcreteUI.Controls.ComboBoxDropdownList>().Single();
            // Each item takes the box's own height, so five items on a 30-high box give a 150-high
            // list; its bottom meets the box's top, so it opens above the box.
            Assert.Equal(box.Items.Count * box.Bounds.Height, list.Bounds.Height);
            Assert.Equal(box.Bounds.Top, list.Bounds.Bottom);

            // A delay typed without picking its unit is saved in the unit the box shows first.
            ((ConcreteUI.Controls.TextBox)ElementTests.Field(wizard, "taskNameBox")!).Text = "after" + Guid.NewGuid().ToString("N");
            // The box's items follow the order of the registered type ids, so the index of the
            // AfterStarted id selects that trigger.
            box.SelectedIndex = Array.IndexOf(ScheduledTaskTypeRegister.RegisteredScheduledTaskTypeIds, ScheduledTaskTypeRegister.GetTypeIdFromType(typeof(AfterStartedScheduledTask)));
            MethodInfo next = typeof(ScheduledTaskCreatingWizard).GetMethod("NextPageButton_Click", BindingFlags.Instance | BindingFlags.NonPublic)!;
            next.Invoke(wizard, new object?[] { null, default(ConcreteUI.Controls.MouseInteractEventArgs) });
            ((ConcreteUI.Controls.TextBox)ElementTests.Field(wizard, "triggerDelayBox")!).Text = "5";
            next.Invoke(wizard, new object?[] { null, default(ConcreteUI.Controls.MouseInteractEventArgs) });
            ((ConcreteUI.Controls.ComboBox)ElementTests.Field(wizard, "taskExecutorBox")!).SelectedIndex = Array.IndexOf(TaskExecutorTypeRegister.RegisteredTaskExecutorTypeIds, "stop_server");
            // The third click runs with stop_server chosen, and the wizard gives back the new
            // task.
            next.Invoke(wizard, new object?[] { null, default(ConcreteUI.Controls.MouseInteractEventArgs) });
            string path = Assert.IsType<AfterStartedScheduledTask>(wizard.Result).Name.GetTaskFilePath();
            // The delay 5 was typed without a unit being picked, and it loads back in seconds.
            Assert.Equal(ScheduledTaskTimeUnit.Second, ((AfterStartedScheduledTask)ScheduledTask.Load(path)).DelayTimeUnit);
            File.Delete(path);
        }

        [Fact]
        public void EnglishTextsCoverEveryKeyTheWindowsAskFor()
        {
            FileLocalizationProvider provider = EnglishProvider();
            // The search climbs from the test assembly's folder until one holds
            // src/LorriVo.Windows.csproj; past the root, GetDirectoryName returns null and
            // Path.Combine throws.
            string source = Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location)!;
            while (!File.Exists(Path.Combine(source, "src", "LorriVo.Windows.csproj")))
                source = Path.GetDirectoryName(source)!;
            source = Path.Combine(source, "src");
            // The built files: src/ less the project's own Compile Remove list.
            var removed = new HashSet<string>(Regex.Matches(File.ReadAllText(Path.Combine(source, "LorriVo.Windows.csproj")), @"<Compile Remove=""([^""]+)""")
                .Cast<Match>().Select(match => Path.GetFullPath(Path.Combine(source, match.Groups[1].Value))));
            // The /obj/ and /bin/ filters use forward slashes, as Linux paths do.
            string[] texts = Directory.GetFiles(source, "*.cs", SearchOption.AllDirectories)
                .Where(file => !file.Contains("/obj/") && !file.Contains("/bin/") && !removed.Contains(Path.GetFullPath(file))).Select(File.ReadAllText).ToArray();
            // This keeps an empty or misdirected scan from passing: a known key must be found in
            // the main window's sources.
            Assert.Contains(texts, text => text.Contains("partial class MainWindow") && text.Contains("message.should_remove_server"));

            // The parts a key starts with: those of the keys a provider is asked for by a literal.
            const string Reader = @"(?:[Pp]rovider\d*(?:\(\))?|[Ll]ocalization\w*|lp|tmp)(?:\[|\.TryGetValue\()\s*";
            // Reader matches lookups such as provider["...", Provider2()[,
            // localization.TryGetValue(" or lp[. The first segment of each literal looked up
            // becomes a namespace, so provider["main_window.page.status"] adds main_window.
            var namespaces = new HashSet<string>(texts.SelectMany(text => Regex.Matches(text, Reader + @"""([a-z][a-z0-9_]*)[.""]")
                .Cast<Match>().Select(match => match.Groups[1].Value)));
            var keys = new HashSet<string>();
            foreach (string text in texts)
            {
                // Keys read by their literal, and arrays of whole keys read item by item.
                keys.UnionWith(Regex.Matches(text, Reader + @"""([a-z][a-z0-9_.]*[a-z0-9_])""\s*[\],)]").Cast<Match>().Select(match => match.Groups[1].Value));
                // (an array of a partial class may stand in another of its files).
                string partialClass = Regex.Match(text, @"partial class \w+\b").Value;
                // For lookups like provider[names[i]], every item of names counts as a key. This
                // file is searched first, then other files of the same partial class; First
                // throws, failing the test, if none yields items.
                foreach (Match match in Regex.Matches(text, Reader + @"(\w+)\[\w+\]\s*\]"))
                {
                    keys.UnionWith(new[] { ArrayItems(text, match.Groups[1].Value, match.Index) }
                        .Concat(texts.Where(other => partialClass.Length > 0 && other.Contains(partialClass)).Select(other => ArrayItems(other, match.Groups[1].Value, 0)))
                        .First(items => items.Any()));
                }
                // Keys made of a literal and the lower-case names of an enumeration's members.
                foreach (Match match in Regex.Matches(text, @"GetEnumStrings\(typeof\((\w+)\),\s*""([a-z_.]+)""\)"))
                {
                    // The enumeration is found by its simple name in the scheduling assembly or as
                    // DayOfWeek; Single fails if the name is missing or not unique.
                    Type enumType = typeof(ScheduledTask).Assembly.GetTypes().Concat(new[] { typeof(DayOfWeek) }).Single(type => type.IsEnum && type.Name == match.Groups[1].Value);
                    // For example, GetEnumStrings(typeof(DayOfWeek), "day.") adds day.sunday
                    // through day.saturday.
                    keys.UnionWith(Enum.GetNames(enumType).Select(name => match.Groups[2].Value + name.ToLowerInvariant()));
                }
                // Keys written whole, wherever they stand (a message key is often chosen first and read later).
                foreach (Match match in Regex.Matches(text, @"""(([a-z][a-z0-9_]*)(?:\.[a-zA-Z0-9_]+)+)"""))
                {
                    // A quoted dotted literal counts wherever it stands, but only if it starts
                    // with a known namespace; "System.IO" never matches, since the pattern needs a
                    // lower-case first letter.
                    if (namespaces.Contains(match.Groups[2].Value))
                        keys.Add(match.Groups[1].Value);
                }
                // Keys built from a literal and a name: each literal the name is set to, an array's
                // items or strings, with the literal suffix that follows, or that is added to the
                // variable the key is kept in.
                foreach (Match match in Regex.Matches(text, @"(?:(\w+)\s*=\s*)?""([a-z][a-z0-9_.]*\.)""\s*\+\s*(\w+)(\[\w+\])?(?:\s*\+\s*""([a-z0-9_.]+)"")?"))
                {
                    string name = match.Groups[3].Value;
                    // Parts come from the array the name indexes, or else from every quoted
                    // literal in any assignment to the name, so kind = flag ? "start" : "stop"
                    // gives start and stop.
                    IEnumerable<string> parts = match.Groups[4].Success ? ArrayItems(text, name, match.Index)
                        : Regex.Matches(text, $@"\b{name}\s*=[^;]*").Cast<Match>().SelectMany(set => Regex.Matches(set.Value, @"""([a-z0-9_.]+)""").Cast<Match>()).Select(part => part.Groups[1].Value);
                    // The suffixes are the literal after the name, if any, plus any literal later
                    // appended with + to the variable holding the result. The prefix "a." with
                    // parts start and stop and suffixes none and ".title" gives four keys.
                    var suffixes = new List<string> { match.Groups[5].Value };
                    if (match.Groups[1].Success)
                        suffixes.AddRange(Regex.Matches(text, $@"\b{match.Groups[1].Value}\s*\+\s*""([a-z0-9_.]+)""").Cast<Match>().Select(suffix => suffix.Groups[1].Value));
                    foreach (string part in parts)
                        keys.UnionWith(suffixes.Select(suffix => match.Groups[2].Value + part + suffix));
                }
                // For key += ".title", each literal ever assigned to key gets the suffix appended.
                foreach (Match match in Regex.Matches(text, @"(\w+)\s*\+=\s*""(\.[a-z0-9_.]+)"""))
                {
                    foreach (Match set in Regex.Matches(text, $@"\b{match.Groups[1].Value}\s*=[^;]*"))
                        keys.UnionWith(Regex.Matches(set.Value, @"""([a-z][a-z0-9_.]+)""").Cast<Match>().Select(key => key.Groups[1].Value + match.Groups[2].Value));
                }
            }
            // Keys built from the ids the program registers.
            foreach (Type type in typeof(ScheduledTask).Assembly.GetTypes().Where(type => !type.IsAbstract && !type.ContainsGenericParameters))
            {
                // Every concrete task and executor type is registered, so the id-based keys below
                // cover them all and not only those that other tests registered.
                if (type.IsSubclassOf(typeof(ScheduledTask)))
                    ScheduledTaskTypeRegister.RegisterScheduledTaskType(type);
                else if (type.IsSubclassOf(typeof(TaskExecutor)))
                    TaskExecutorTypeRegister.RegisterTaskExecutorType(type);
            }
            keys.UnionWith(ScheduledTaskTypeRegister.RegisteredScheduledTaskTypeIds.Select(id => "scheduled_task.type." + id));
            keys.UnionWith(TaskExecutorTypeRegister.RegisteredTaskExecutorTypeIds.Select(id => "scheduled_task.executor." + id));
            foreach (Type type in typeof(Server).Assembly.GetTypes().Concat(typeof(ScheduledTask).Assembly.GetTypes()))
            {
                // A type with a public static Software property holding an ISoftwareContext adds
                // two keys, its software id and that id with .short.
                if (type.GetProperty("Software", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is ISoftwareContext software)
                    keys.UnionWith(new[] { "server_software." + software.GetSoftwareId(), "server_software." + software.GetSoftwareId() + ".short" });
            }

            // The missing keys are sorted, so a failure lists them in a stable order.
            Assert.Empty(keys.Where(key => !provider.TryGetValue(key, out _)).OrderBy(key => key));
        }

        /// <summary>The items of the array <paramref name="name"/> is set to last before
        /// <paramref name="position"/> (or first after it), through the names it is set to.</summary>
        private static IEnumerable<string> ArrayItems(string text, string name, int position, bool onlyBefore = false)
        {
            // An assignment is either a brace initializer, optionally after new[] or new string[],
            // or another possibly qualified name ending in ; or ,. Matches before position rank by
            // distance, so with position 500, an assignment at 450 beats one at 100. Any match
            // before position ranks ahead of every match after it.
            Match? set = Regex.Matches(text, $@"\b{name}\s*=\s*(?:new\s*(?:[Ss]tring\s*)?\[\s*\]\s*)?(?:\{{([^{{}}]*)\}}|(?:\w+\.)?(\w+)\s*[;,])").Cast<Match>()
                .Where(match => !onlyBefore || match.Index < position)
                .OrderBy(match => match.Index < position ? position - match.Index : int.MaxValue - match.Index).FirstOrDefault();
            // An empty result lets the caller's First move on to the next partial-class file.
            if (set is null)
                return Array.Empty<string>();
            // An alias recurses on the name it points to. For a self-assignment such as items =
            // this.items;, onlyBefore confines the search to earlier assignments, so the same line
            // is not found again.
            if (set.Groups[2].Success)
                return ArrayItems(text, set.Groups[2].Value, set.Index, set.Groups[2].Value == name);
            // Only quoted items count; unquoted entries in the braces are skipped.
            return Regex.Matches(set.Groups[1].Value, @"""([^""]*)""").Cast<Match>().Select(item => item.Groups[1].Value);
        }

        [Fact]
        public void PlayerListQueryShakesHandsThenAsksWithTheChallengeToken()
        {
            // Port 0 lets the system choose a free loopback port, and the five-second timeout
            // makes Receive throw instead of hanging if nothing arrives.
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            server.Client.ReceiveTimeout = 5000;
            var client = new GameSpyClient((IPEndPoint)server.Client.LocalEndPoint);
            try
            {
                client.Connect();
                IPEndPoint from = null!;
                // Connect must have sent this exact packet before the server replies.
                Assert.Equal(new byte[] { 0xFE, 0xFD, 0x09, 0, 0, 0, 1 }, server.Receive(ref from));

                // The reply starts with the last five bytes of that request, followed by the ASCII
                // token text and a trailing zero byte.
                byte[] challenge = new byte[] { 0x09, 0, 0, 0, 1 }.Concat(Encoding.ASCII.GetBytes("12345\0")).ToArray();
                server.Send(challenge, challenge.Length, from);
                // The pause gives the client time to take in the challenge before Refresh sends
                // its next request.
                Thread.Sleep(300);
                client.Refresh();

                // The whole packet is compared, so any change to its header or to the way the
                // token is written fails the test.
                Assert.Equal(new byte[] { 0xFE, 0xFD, 0x00, 0, 0, 0, 1, 0, 0, 0x30, 0x39, 0, 0, 0, 0 }, server.Receive(ref from));
            }
            finally
            {
                // Disposed in finally, so the client is closed even when an assertion fails.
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
                // Two files are listed, the second marked unsupported on the server, so only the
                // first may come back.
                writer.Write(@"{""name"":""Pack"",""versionId"":""2.0"",
                    ""dependencies"":{""minecraft"":""1.20.1"",""fabric-loader"":""0.15.0""},
                    ""files"":[{""path"":""mods/a.jar"",""downloads"":[""http://localhost/a.jar""],""hashes"":{""sha1"":""ab""}},
                               {""path"":""mods/client.jar"",""downloads"":[],""env"":{""server"":""unsupported""}}]}");
            }

            ModpackManifest manifest = ModpackManifest.Read(path);

            // The loader name fabric is derived from the fabric-loader dependency key, and its
            // version comes from that key's value.
            Assert.Equal(("1.20.1", "fabric", "0.15.0"), (manifest.MinecraftVersion, manifest.Loader, manifest.LoaderVersion));
            Assert.Equal("mods/a.jar", Assert.Single(manifest.Files).Path);
        }

        [Fact]
        public void ExternalAddressComesFromTheCheckService()
        {
            // Random.Next excludes its upper bound, so the port is 40000 to 49999; Start throws if
            // that port is already taken.
            string prefix = $"http://127.0.0.1:{new Random().Next(40000, 50000)}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Serves exactly one request with a trailing newline, so the lookup must parse the
            // address despite it.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.ASCII.GetBytes("203.0.113.7\n");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            // The check URL is shared static state, so its old value is put back in finally.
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

            // The files and the nested folders go, but the folder itself must remain.
            ShellHelper.TruncateDirectory(directory, false);

            Assert.True(Directory.Exists(directory));
            Assert.Empty(Directory.GetFileSystemEntries(directory));
        }

        [Fact]
        public void BuiltInEnglishTextsFillTheirPlaceholders()
        {
            FileLocalizationProvider provider = EnglishProvider();

            Assert.Equal("Status", provider["main_window.page.status"]);
            // The argument 12 fills the placeholder, giving "CPU usage: 12%".
            Assert.Equal("CPU usage: 12%", provider["main_window.system_box_inner.cpu_usage", 12]);
        }
    }
}
