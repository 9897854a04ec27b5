/*
 * App-wide values: the running version read from the entry assembly, title and version strings,
 * reserved GPU names, a console history limit and theme colour keys.
 */
using System;
using System.Xml.Serialization;

namespace LorriVo.Windows
{
    static partial class Constants
    {
        /// <summary>
        /// Read from the entry assembly's metadata when the class is first initialised, so it need
        /// not equal the literal AppVersion below.
        /// </summary>
        public static readonly Version AppNumericVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
        public static readonly string AppNumericVersionString = AppNumericVersion.ToString();
        public const bool DynamicThemeChangeEnabled = false;

        /// <summary>
        /// All four reserved names begin with '#'.
        /// </summary>
        public const string ReservedGpuName_None = "#none";
        public const string ReservedGpuName_Default = "#default";
        public const string ReservedGpuName_MinimumPower = "#default_minimum_power";
        public const string ReservedGpuName_HighPerformance = "#default_high_performance";

        public const string AppTitle = "LorriVo";
        public const string AppTitleFull = "LorriVo for Windows";
        public const string AppVersion = "1.8.4";
        public const string AppVersionFull = "1.8.4 alpha 2";
        public const int AppVersionType = 0; //0: alpha; 1: beta; 2: release
        public const string AppBranchName = "master";

        /// <summary>
        /// 65536 is 2^16 entries.
        /// </summary>
        public const int DefaultServerConsoleMaxHistoryCount = 65536;

        /// <summary>
        /// One TimeSpan tick is 100 nanoseconds, so 10,000 ticks make one millisecond.
        /// </summary>
        public const long TicksPerMillisecond = 10000;

        /// <summary>
        /// Dotted keys that name theme colours.
        /// </summary>
        public const string ServerListBackgroundColorNode = "app.serverList_background_color";
        public const string SettingPageBackgroundColorNode = "app.setting_page_color";
        public const string SplashScreenBackgroundColorNode = "app.splash_screen_back_color";
        public const string SplashScreenForegroundColorNode = "app.splash_screen_fore_color";
    }
}
