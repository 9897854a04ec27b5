/*
 * Produces display text for servers and their install progress. Server software names come from
 * the localization provider under a "server_software." key, fall back to the server's type name,
 * and are cached by software id. For modpack servers the cached text is used as a format filled
 * with the modpack name. StatusToString matches an install status by type, picks a localized text
 * by fixed index into the install-status table, and adds a percentage when one between 0 and 100
 * is available. Download sources are shortened to the end of their address for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Text;
using LorriVo.Core;
using LorriVo.Core.Servers;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.Servers;
using LorriVo.Windows.Servers.Utils;

namespace LorriVo.Windows.GUI.Utils
{
    static class ServerUtils
    {
        /// <summary>
        /// Set once the first StatusToString call has replaced the table's keys with localized
        /// text, so translation happens only once.
        /// </summary>
        private static bool isInitialized = false;
        private static readonly Dictionary<string, string> softwareNameCacheDict = new Dictionary<string, string>(16);

        /// <summary>
        /// Keys here become "install_status." keys, and StatusToString reads them by position: 0 is
        /// the progress format, 5 the download text and 15 the single-mod progress text. Entries
        /// must not be reordered or inserted without updating those indexes.
        /// </summary>
        private static readonly string[] localizedStrings = new string[]
        {
                "progress_format",
                "prepare",
                "pick_file.prepare",
                "pick_file",
                "validate_file",
                "download_file",
                "decompress",
                "fabric_installer.initialize",
                "fabric_installer.update",
                "fabric_installer.install",
                "spigot_buildtools.initialize",
                "spigot_buildtools.update",
                "spigot_buildtools.build",
                "show_process",
                "download_mods.single",
                "download_mods.single.progress",
                "download_mods.multiple",
                "read_modpack_manifest",
                "read_mod_manifest",
        };

        /// <summary>
        /// Translates in place, so a second run would look up already translated text;
        /// isInitialized prevents that. Only the provider passed on the first StatusToString call
        /// is ever used.
        /// </summary>
        private static void Initialize(ILocalizationProvider provider)
        {
            for (int i = 0, length = localizedStrings.Length; i < length; i++)
            {
                localizedStrings[i] = provider["install_status." + localizedStrings[i]];
            }
            isInitialized = true;
        }

        public static string GetServerSoftwareName(Server server)
        {
            if (server is null)
            {
                return string.Empty;
            }
            string serverSoftwareId = server.GetSoftwareId();
            // The cache holds the raw localized text before modpack formatting, so one entry
            // serves every modpack server with that id.
            if (!softwareNameCacheDict.TryGetValue(serverSoftwareId, out string serverSoftwareName))
            {
                if (!LocalizationProviders.GetCurrentProvider().TryGetValue("server_software." + serverSoftwareId, out serverSoftwareName))
                {
                    serverSoftwareName = server.GetType().Name;
                }
                softwareNameCacheDict.Add(serverSoftwareId, serverSoftwareName);
            }
            if (server is ModpackServer modpackServer)
            {
                // The localized text is used as a composite format, with the modpack name as
                // argument {0}.
                serverSoftwareName = string.Format(serverSoftwareName, modpackServer.ModpackName);
            }
            return serverSoftwareName;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe string FormatDownloadURL(DownloadStatus status)
        {
            // Short sources are kept whole. Longer ones are shown as "..." plus roughly the last
            // 60 characters, preferring to start at a '/'.
            string downloadFrom = status.DownloadFrom ?? string.Empty;
            int startIndex;
            int length = downloadFrom.Length;
            if (length > 60)
            {
                int minStartIndex = length - 60;
                int foundIndex = downloadFrom.IndexOf('/', minStartIndex);
                if (foundIndex > 0)
                {
                    minStartIndex = foundIndex;
                }
                // Example for a 100-character source: the search starts at 40. A '/' at 55 leaves
                // 45 characters, at least 30, so the text starts at that slash. A '/' at 80 leaves
                // only 20, so it falls back to the last 60 characters from index 40, as it also
                // does when no slash is found.
                startIndex = length - minStartIndex >= 30 ? minStartIndex : length - 60;
            }
            else
            {
                startIndex = 0;
            }
            StringBuilderTiny stringBuilder = default;
            const int bufferSize = 2048;
            var buffer = stackalloc char[bufferSize];
            stringBuilder.SetStartPointer(buffer, bufferSize);
            if (startIndex > 0)
            {
                stringBuilder.Append("...");
                stringBuilder.Append(downloadFrom, startIndex, downloadFrom.Length - startIndex);
            }
            else
            {
                stringBuilder.Append(downloadFrom);
            }
            string result = stringBuilder.ToString();
            stringBuilder.Dispose();
            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string StatusToString(ILocalizationProvider provider, AbstractInstallStatus status, IServerInformationGetter getter)
        {
            if (!isInitialized)
            {
                Initialize(provider);
            }
            string[] localizedStrings = ServerUtils.localizedStrings;
            string resultToReturn = null;

            // SingleModInModpackDownloadStatus is also passed where a DownloadStatus is expected,
            // so it has to be tested before the general DownloadStatus branch or it would get the
            // plain download text.
            if (status is SingleModInModpackDownloadStatus singleModStatus)
            {
                double percentage = singleModStatus.Percentage;
                // Outside 0 to 100 the percentage is treated as unknown and the text without it is
                // used. "0.##" prints at most two decimals, so 33.333 becomes "33.33".
                if (percentage >= 0 && percentage <= 100)
                {
                    resultToReturn = string.Format(localizedStrings[15], FormatDownloadURL(singleModStatus), percentage.ToString("0.##"), singleModStatus.CurrentModCount.ToString(), singleModStatus.TotalModCount.ToString());
                }
                else
                {
                    resultToReturn = string.Format(localizedStrings[14], FormatDownloadURL(singleModStatus), singleModStatus.CurrentModCount.ToString(), singleModStatus.TotalModCount.ToString());
                }
            }
            else if (status is MultipleModsInModpackDownloadStatus multipleModsStatus)
            {
                resultToReturn = string.Format(localizedStrings[16], multipleModsStatus.CurrentModCount.ToString(), multipleModsStatus.TotalModCount.ToString());
            }
            else if (status is DownloadStatus downloadStatus)
            {
                // The download text is built first and then nested as the first argument of the
                // progress format.
                resultToReturn = string.Format(localizedStrings[5], FormatDownloadURL(downloadStatus));
                double percentage = downloadStatus.Percentage;
                if (percentage >= 0 && percentage <= 100)
                {
                    resultToReturn = string.Format(localizedStrings[0], resultToReturn, percentage.ToString("0.##"));
                }
            }
            else if (status is DecompressionStatus decompressionStatus)
            {
                double percentage = decompressionStatus.Percentage;
                if (percentage >= 0 && percentage <= 100)
                {
                    resultToReturn = string.Format(localizedStrings[0], localizedStrings[6], percentage.ToString("0.##"));
                }
                else
                {
                    resultToReturn = localizedStrings[6];
                }
            }
            else if (status is FabricInstallerStatus fabricInstallerStatus)
            {
                switch (fabricInstallerStatus.State)
                {
                    case SpigotBuildToolsStatus.ToolState.Initialize:
                        resultToReturn = localizedStrings[7];
                        break;
                    case SpigotBuildToolsStatus.ToolState.Update:
                        double percentage = fabricInstallerStatus.Percentage;
                        if (percentage >= 0 && percentage <= 100)
                        {
                            resultToReturn = string.Format(localizedStrings[0], localizedStrings[8], percentage.ToString("0.##"));
                        }
                        else
                        {
                            resultToReturn = localizedStrings[8];
                        }
                        break;
                    case SpigotBuildToolsStatus.ToolState.Build:
                        // getter is dereferenced only in the build and process branches.
                        resultToReturn = string.Format(localizedStrings[9], getter.GetSoftwareName(), getter.GetSoftwareVersion());
                        break;
                }
            }
            else if (status is SpigotBuildToolsStatus spigotBuildToolsStatus)
            {
                switch (spigotBuildToolsStatus.State)
                {
                    case SpigotBuildToolsStatus.ToolState.Initialize:
                        resultToReturn = localizedStrings[10];
                        break;
                    case SpigotBuildToolsStatus.ToolState.Update:
                        double percentage = spigotBuildToolsStatus.Percentage;
                        if (percentage >= 0 && percentage <= 100)
                        {
                            resultToReturn = string.Format(localizedStrings[0], localizedStrings[11], percentage.ToString("0.##"));
                        }
                        else
                        {
                            resultToReturn = localizedStrings[11];
                        }
                        break;
                    case SpigotBuildToolsStatus.ToolState.Build:
                        resultToReturn = string.Format(localizedStrings[12], getter.GetSoftwareName(), getter.GetSoftwareVersion());
                        break;
                }
            }
            else if (status is ProcessStatus)
            {
                resultToReturn = string.Format(localizedStrings[13], getter.GetSoftwareName(), getter.GetSoftwareVersion());
            }
            else if (status is PreparingInstallStatus)
            {
                resultToReturn = localizedStrings[1];
            }
            else if (status is ValidatingStatus validatingStatus)
            {
                resultToReturn = string.Format(localizedStrings[4], Path.GetFileName(validatingStatus.Filename));
            }
            else if (status is ChooseFileStatus)
            {
                resultToReturn = localizedStrings[3];
            }
            else if (status is ReadModpackManifestStatus)
            {
                resultToReturn = localizedStrings[17];
            }
            else if (status is ReadModManifestStatus)
            {
                resultToReturn = localizedStrings[18];
            }
            // Null when the status type, or its state, matches none of the branches.
            return resultToReturn;
        }

        /// <summary>
        /// Supplies the software name and version used in the build and process status text.
        /// </summary>
        public interface IServerInformationGetter
        {
            string GetSoftwareName();

            string GetSoftwareVersion();
        }

        /// <summary>
        /// Adapts two delegates and invokes one on each call, so the values are read when the
        /// status text is made, not when the getter is created.
        /// </summary>
        public sealed class ServerInformationGetter : IServerInformationGetter
        {
            private readonly Func<string> softwareNameFunc;
            private readonly Func<string> softwareVersionFunc;

            public ServerInformationGetter(Func<string> softwareNameFunc, Func<string> softwareVersionFunc)
            {
                this.softwareNameFunc = softwareNameFunc;
                this.softwareVersionFunc = softwareVersionFunc;
            }

            public string GetSoftwareName()
            {
                return softwareNameFunc.Invoke();
            }

            public string GetSoftwareVersion()
            {
                return softwareVersionFunc.Invoke();
            }
        }
    }
}
