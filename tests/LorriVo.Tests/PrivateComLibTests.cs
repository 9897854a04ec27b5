/*
 * Tests for the shared library: app settings persisted as JSON and addressed by dotted keys,
 * file-based localization with culture fallback, and splitting of server console lines into time,
 * extra text and message. The "AppSetting" collection makes xUnit run these one after another with
 * any other class in that collection, since AppSetting.Current and the localization providers are
 * static.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using LorriVo.Common.Text;
using LorriVo.PrivateComLib;
using LorriVo.PrivateComLib.Extensions;
using LorriVo.PrivateComLib.Localization;
using LorriVo.PrivateComLib.Message;
using Xunit;

namespace LorriVo.Tests
{
    [Collection("AppSetting")]
    public class PrivateComLibTests
    {
        [Fact]
        public void SettingWrittenAndSavedIsReadBack()
        {
            string path = Path.Combine(CoreTests.NewDirectory(), "setting.json");
            // Initialize also makes the returned instance AppSetting.Current.
            AppSetting setting = AppSetting.Initialize(path);
            Assert.Same(setting, AppSetting.Current);
            setting["userProfile.UILanguage"] = "en-US";
            setting["java.path"] = "/usr/bin/java";
            // Stored as the string "false"; ToBoolean is expected to read it as false.
            setting["enableClearType"] = JsonValue.Create("false");
            setting.SaveSetting();
            // Setting null removes the key, so after reloading it is null both by dotted path and
            // by nested index, while the parent "java" object remains.
            setting["java.path"] = null;
            setting.SaveSetting();

            AppSetting reread = AppSetting.Initialize(path);
            Assert.Equal("en-US", reread["userProfile.UILanguage"]!.GetValue<string>());
            Assert.Null(reread["java.path"]);
            Assert.Null(reread["java"]!["path"]);
            Assert.False(reread["enableClearType"].ToBoolean());
            // A path through missing keys returns null instead of throwing.
            Assert.Null(reread["userProfile.missing.deeper"]);
        }

        [Fact]
        public void LanguageFileOverridesTheBuiltInText()
        {
            string folder = CoreTests.NewDirectory();
            File.WriteAllText(Path.Combine(folder, "fr-FR.json"), "{\"yes\":\"Oui\",\"message\":{\"login_failed\":\"Échec de {0}\"}}");
            // The folder's fr-FR file is registered first, so the built-in fr-FR provider is
            // refused afterwards.
            LocalizationProviders.RegisterProviders(folder);
            var builtIn = new FileLocalizationProvider(CultureInfo.GetCultureInfo("fr-FR"));
            Assert.False(LocalizationProviders.RegisterProvider(builtIn, false));
            // fr-CA has no provider of its own and is expected to fall back to fr-FR.
            LocalizationProviders.CurrentCulture = CultureInfo.GetCultureInfo("fr-CA");
            ILocalizationProvider provider = LocalizationProviders.GetCurrentProvider();
            Assert.Equal("fr-FR", provider.Culture.Name);
            Assert.Equal("Oui", provider["yes"]);
            // Extra indexer arguments fill the {0} placeholder in the text.
            Assert.Equal("Échec de NO-IP", provider["message.login_failed", "NO-IP"]);
            Assert.False(provider.TryGetValue("no", out _));
        }

        [Theory]
        [InlineData("[12:34:56] [Server thread/INFO]: Done (3.2s)! For help, type \"help\"", 12, "[Server thread/INFO]", "Done (3.2s)! For help, type \"help\"")]
        [InlineData("[20Dec2023 07:08:09.123] [Server thread/WARN] [net.minecraft.server.MinecraftServer/]: Can't keep up!", 7, "[Server thread/WARN] [net.minecraft.server.MinecraftServer/]", "Can't keep up!")]
        [InlineData("\u001b[33m[23:00:01 ERROR]: Could not load 'plugins/x.jar'\u001b[m", 23, "ERROR", "Could not load 'plugins/x.jar'")]
        [InlineData("[2024-01-02 03:04:05:678 INFO] Server started.", 3, "INFO", "Server started.")]
        [InlineData("10:11:12 [INFO] \u00a7aDone (1.5s)!", 10, "INFO", "Done (1.5s)!")]
        public void ConsoleLinesSplitIntoTimeLevelAndMessage(string line, int hour, string extra, string message)
        {
            // The flag is static, and the expected extra strings depend on it being on.
            WTCommonPrivate.CutExtraStringInMessageEngine = true;
            var result = MessageProcessEngine.Default.TryProcessMessage(line);
            Assert.False(result.IsEmpty);
            Assert.Equal(hour, result.Time.Hour);
            Assert.Equal(extra, result.Extra.ToString());
            Assert.Equal(message, result.Message.ToString());
            // A stack trace line has no time stamp and must give an empty result.
            Assert.True(MessageProcessEngine.Default.TryProcessMessage("\tat java.base/Thread.run(Thread.java:833)").IsEmpty);
            Assert.Equal("plain", MessageProcessEngine.Default.GetNoStyledMessage(StringBase.Create("\u00a7lplain")).ToString());
        }
    }
}
