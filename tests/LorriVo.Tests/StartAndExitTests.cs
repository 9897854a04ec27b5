/*
 * Tests that settings survive an exit-and-restart cycle, and that a first start imports the legacy
 * text settings file. The first test changes shared static state, calls the exit path, then
 * reloads the same JSON file to see what was written. The second test writes a legacy file next to
 * the executable and calls the private import step directly.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using LorriVo.Core.Runtime;
using LorriVo.PrivateComLib;
using LorriVo.Windows;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils;
using Xunit;

namespace LorriVo.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, which keeps them from sharing the
    /// AppSetting file and static state at the same time.
    /// </summary>
    [Collection("AppSetting")]
    public class StartAndExitTests
    {
        [Fact]
        public void SettingsWrittenAtExitAreTheOnesReadAtStart()
        {
            string path = Path.Combine(CoreTests.NewDirectory(), "setting.json");
            AppSetting.Initialize(path);
            // JavaDefault is process-wide static state, so its old path is saved here and restored
            // in the finally block for other tests.
            string oldJavaPath = RuntimeEnvironment.JavaDefault.JavaPath;
            RuntimeEnvironment.JavaDefault.JavaPath = "/usr/lib/jvm/bin/java";
            StaticResources.serverConsoleScrollingBehavior = LogView.ScrollBehaviors.KeepScrollBar;
            StaticResources.AddPathToRecentJavaPaths("/usr/lib/jvm");
            try
            {
                Program.StaticExit();
            }
            finally
            {
                RuntimeEnvironment.JavaDefault.JavaPath = oldJavaPath;
            }

            // Calling Initialize again on the same path reads back whatever the exit wrote, and
            // dotted keys address nested JSON values.
            AppSetting reread = AppSetting.Initialize(path);
            Assert.Equal("/usr/lib/jvm/bin/java", reread["java.path"]?.ToString());
            // The enum value KeepScrollBar is expected to be stored as the string
            // "keep_scrollbar".
            Assert.Equal("keep_scrollbar", reread["userProfile.serverConsoleScrollingBehavior"]?.ToString());
            // Recent Java paths are stored as a JSON array, so the path added above should be at
            // index 0.
            Assert.Equal("/usr/lib/jvm", reread["userProfile.javaRecentPaths"]?[0]?.ToString());
        }

        [Fact]
        public void FirstStartImportsEveryLineOfTheOldSettingFile()
        {
            string legacy = Path.Combine(Application.StartupPath, "manager-setting.txt");
            File.WriteAllLines(legacy, new[] { "memory-min=1024", "memory-max=4096", "java-path=/opt/java/bin/java" });
            try
            {
                AppSetting setting = AppSetting.Initialize(Path.Combine(CoreTests.NewDirectory(), "setting.json"));

                // The import step is private, so it is found by name through reflection and given
                // the freshly initialized setting.
                typeof(Program).GetMethod("CheckVersionChange_V1_7", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { setting });

                // The two memory lines should merge into one argument string, for example 1024 and
                // 4096 become "-Xms1024M -Xmx4096M".
                Assert.Equal("-Xms1024M -Xmx4096M", setting["java.preArgs"]?.ToString());
                Assert.Equal("/opt/java/bin/java", setting["java.path"]?.ToString());
            }
            finally
            {
                File.Delete(legacy);
            }
        }
    }
}
