// Stand-in for ConcreteUI's system queries and settings. This replacement runs on Linux under
// Mono: no Windows version matches, and windows have no backdrop material but None.
using System;

namespace ConcreteUI.Utils
{
    public static class SystemHelper
    {
        private static bool IsWindowsVersion(int major, int minor)
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major == major && os.Version.Minor == minor;
        }

        private static bool IsWindowsAtLeast(int major, int minor)
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(major, minor);
        }

        public static bool IsWindows7() => IsWindowsVersion(6, 1);

        public static bool IsWindows7OrHigher() => IsWindowsAtLeast(6, 1);

        public static bool IsWindows8() => IsWindowsVersion(6, 2) || IsWindowsVersion(6, 3);

        public static bool IsWindows10() => IsWindowsVersion(10, 0) && Environment.OSVersion.Version.Build < 22000;

        public static bool IsWindows10OrHigher() => IsWindowsAtLeast(10, 0);

        public static bool IsWindows11() => IsWindowsVersion(10, 0) && Environment.OSVersion.Version.Build >= 22000;

        /// <summary>The real materials windows can have here: without a compositor's effects, only
        /// plain backgrounds.</summary>
        public static WindowMaterial[] GetAvailableMaterials() => new[] { WindowMaterial.None };

        public static WindowMaterial GetDefaultMaterial() => WindowMaterial.None;
    }

    public static class ConcreteSettings
    {
        /// <summary>The graphics adapter to draw with ("#none" for software drawing, which is all
        /// there is here).</summary>
        public static string TargetGpuName { get; set; } = "#none";

        public static WindowMaterial WindowMaterial { get; set; } = WindowMaterial.Default;

        public static bool UseDebugMode { get; set; }
    }

    public static class FluentHandler
    {
        /// <summary>Whether the system asks apps for a light theme; desktops here give no answer, so light.</summary>
        public static bool CheckAppsUseLightTheme() => true;
    }
}
