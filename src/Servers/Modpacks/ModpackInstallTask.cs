/*
 * Installs a modpack into its server's folder in a fixed order: get the pack file, read its
 * manifest, install the loader server as the inner server, download each mod, extract the override
 * folders, and then record the modpack on the owner. Progress is split into bands: the pack
 * download up to 10, the loader 10 to 40, the mods 40 to 90 and the overrides 90 to 100. Any
 * failing step returns false and skips the rest, and a downloaded pack file is removed either way.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using LorriVo.Core;
using LorriVo.Core.Servers;
using LorriVo.Windows.Servers.Utils;

namespace LorriVo.Windows.Servers.Modpacks
{
    /// <summary>
    /// Installs a modpack: gets its file (downloaded, or chosen by the user for a pack of their
    /// own), reads its manifest, installs the loader server it runs on, downloads its mods and
    /// copies its override folders into the server.
    /// </summary>
    public sealed class ModpackInstallTask : ExtraFeaturedInstallTask
    {
        /// <summary>
        /// A null fileInfo means a pack of the user's own, which the install asks them to choose,
        /// and the task is then named "custom".
        /// </summary>
        public ModpackInstallTask(ModpackServer owner, IModpackProvider provider, IProvidedModpackFileInfo fileInfo)
            : base(owner, fileInfo?.Name ?? "custom", (task, token) => ((ModpackInstallTask)task).InstallAsync(provider, fileInfo, token))
        {
        }

        public new ModpackServer Owner => (ModpackServer)base.Owner;

        /// <summary>The server of the modpack's loader, once the manifest is read.</summary>
        public Server? InnerServer => Owner.InnerServer;

        private async ValueTask<bool> InstallAsync(IModpackProvider provider, IProvidedModpackFileInfo fileInfo, CancellationToken token)
        {
            ModpackServer server = Owner;
            string directory = server.ServerDirectory;
            Directory.CreateDirectory(directory);
            string packPath;
            // Only a downloaded pack is the task's own file to delete at the end; a file the user
            // chose stays where it is.
            bool downloaded = fileInfo is not null;
            if (downloaded)
            {
                if (string.IsNullOrEmpty(fileInfo.DownloadUrl))
                    return false;
                packPath = Path.Combine(directory, ".modpack_download");
                if (!await DownloadFileAsync(fileInfo.DownloadUrl, packPath, null, 0, 10, token).ConfigureAwait(false))
                    return false;
            }
            else
            {
                ChangeStatus(new ChooseFileStatus());
                packPath = ChooseFile(provider?.Name ?? "Modpack", "*.zip;*.mrpack", directory);
                if (packPath is null || !File.Exists(packPath))
                    return false;
            }
            try
            {
                ChangeStatus(new ReadModpackManifestStatus());
                ModpackManifest manifest = ModpackManifest.Read(packPath);
                if (manifest is null || string.IsNullOrEmpty(manifest.MinecraftVersion))
                    return false;
                Server inner = await InstallLoaderAsync(manifest, directory, token).ConfigureAwait(false);
                if (inner is null)
                    return false;
                if (!await DownloadModsAsync(provider, manifest, directory, token).ConfigureAwait(false))
                    return false;
                ExtractOverrides(packPath, manifest, directory, token);
                server.OnModpackInstalled(manifest.Name, manifest.Version, inner);
                return true;
            }
            finally
            {
                if (downloaded)
                    File.Delete(packPath);
            }
        }

        /// <summary>
        /// Any other loader name, including an empty one, falls back to a plain Java dedicated
        /// server.
        /// </summary>
        private static Type GetLoaderServerType(string loader) => loader switch
        {
            "forge" => typeof(Forge),
            "neoforge" => typeof(NeoForge),
            "fabric" => typeof(Fabric),
            "quilt" => typeof(Quilt),
            _ => typeof(JavaDedicated),
        };

        /// <summary>Installs the pack's loader server into the folder, passing its steps on.</summary>
        private async Task<Server> InstallLoaderAsync(ModpackManifest manifest, string directory, CancellationToken token)
        {
            // The inner server shares the folder but keeps its info in InnerServerInfoFileName,
            // the file that ModpackServer loads it from again.
            Server inner = Server.CreateServer(GetLoaderServerType(manifest.Loader), directory, ModpackServer.InnerServerInfoFileName);
            // Loader servers take the loader version as well as the game version; other servers
            // take only the game version.
            InstallTask task = inner switch
            {
                LoaderServerBase loaderServer => loaderServer.GenerateInstallServerTask(manifest.MinecraftVersion, manifest.LoaderVersion),
                _ => inner.GenerateInstallServerTask(manifest.MinecraftVersion),
            };
            if (task is null)
                return null;
            bool finished = false;
            task.StatusChanged += (_, _) => ChangeStatus(task.Status);
            // The inner percentage is scaled by 0.3 and placed after 10, so 50 becomes 25.
            task.PercentageChanged += (_, _) => ChangePercentage(10 + task.InstallPercentage * 0.3);
            task.ValidateFailed += (_, e) => RaiseValidateFailed(e);
            task.InstallFinished += (_, _) => finished = true;
            // Cancelling the token stops the inner task. The registration is disposed after the
            // await, so a later cancel no longer reaches the task.
            using (token.Register(task.Stop))
            {
                await task.StartAsync(false).ConfigureAwait(false);
            }
            // Success depends on InstallFinished having fired, not on StartAsync returning, so a
            // stopped or failed inner install gives null.
            return finished ? inner : null;
        }

        private async Task<bool> DownloadModsAsync(IModpackProvider provider, ModpackManifest manifest, string directory, CancellationToken token)
        {
            ChangeStatus(new ReadModManifestStatus());
            int total = manifest.Files.Count;
            for (int i = 0; i < total; i++)
            {
                token.ThrowIfCancellationRequested();
                ModpackManifest.ModFile file = manifest.Files[i];
                // A URL from the manifest comes first. Otherwise the provider is asked by project
                // and file id, and with no provider there is no URL and the install fails.
                string url = file.Urls.Length > 0 ? file.Urls[0] : provider is null ? null : await provider.GetModFileDownloadUrlAsync(file.ProjectId, file.FileId).ConfigureAwait(false);
                if (string.IsNullOrEmpty(url))
                    return false;
                // With no path in the manifest, the mod goes into mods under the URL's unescaped
                // last segment: ".../My%20Mod.jar" becomes "mods/My Mod.jar".
                string relative = file.Path ?? Path.Combine("mods", Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath)));
                string target = Path.GetFullPath(Path.Combine(directory, relative));
                // A path that leads out of the server's folder is not written.
                if (!target.StartsWith(Path.GetFullPath(directory), StringComparison.Ordinal))
                    return false;
                // Each mod gets an equal slice of 40 to 90; with 5 mods the third one (i = 2) runs
                // from 60 to 70.
                double from = 40 + 50.0 * i / Math.Max(total, 1), to = 40 + 50.0 * (i + 1) / Math.Max(total, 1);
                var status = new SingleModInModpackDownloadStatus(url, i + 1, total);
                if (!await DownloadFileAsync(url, target, ParseHash(file.Sha1), from, to, token, status).ConfigureAwait(false))
                    return false;
            }
            return true;
        }

        private void ExtractOverrides(string packPath, ModpackManifest manifest, string directory, CancellationToken token)
        {
            var status = new DecompressionStatus();
            ChangeStatus(status);
            string root = Path.GetFullPath(directory);
            using ZipArchive zip = ZipFile.OpenRead(packPath);
            int done = 0, count = zip.Entries.Count;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                done++;
                foreach (string folder in manifest.OverrideFolders)
                {
                    // A folder name matches with or without its trailing slash, and the entry for
                    // the folder itself is skipped.
                    string prefix = folder.TrimEnd('/') + "/";
                    if (!entry.FullName.StartsWith(prefix, StringComparison.Ordinal) || entry.FullName.Length == prefix.Length)
                        continue;
                    // The prefix is stripped, so "overrides/config/a.cfg" lands at "config/a.cfg"
                    // in the server folder; a target outside the folder is skipped.
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Substring(prefix.Length)));
                    if (!target.StartsWith(root, StringComparison.Ordinal))
                        continue;
                    // Entries ending in a slash are folders and are only created. For a file, its
                    // parent folders are created first and any existing file is overwritten.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
                // Every entry counts toward progress whether it matched or not, and its 0 to 100
                // maps into 90 to 100.
                status.Percentage = done * 100.0 / count;
                ChangePercentage(90 + status.Percentage * 0.1);
            }
        }
    }
}
