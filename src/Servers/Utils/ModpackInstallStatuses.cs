using LorriVo.Core;

namespace LorriVo.Windows.Servers.Utils
{
    /// <summary>The user is choosing the modpack file to install.</summary>
    internal sealed class ChooseFileStatus : AbstractInstallStatus
    {
    }

    /// <summary>The modpack's manifest is being read.</summary>
    internal sealed class ReadModpackManifestStatus : AbstractInstallStatus
    {
    }

    /// <summary>Where each mod of the modpack is downloaded from is being looked up.</summary>
    internal sealed class ReadModManifestStatus : AbstractInstallStatus
    {
    }

    /// <summary>One mod of the modpack is downloading, the <see cref="CurrentModCount"/>th of
    /// <see cref="TotalModCount"/>.</summary>
    internal sealed class SingleModInModpackDownloadStatus : DownloadStatus
    {
        public SingleModInModpackDownloadStatus(string downloadFrom, int currentModCount, int totalModCount) : base(downloadFrom)
        {
            CurrentModCount = currentModCount;
            TotalModCount = totalModCount;
        }

        public int CurrentModCount { get; }

        public int TotalModCount { get; }
    }

    /// <summary>Several mods of the modpack are downloading at once.</summary>
    internal sealed class MultipleModsInModpackDownloadStatus : AbstractInstallStatus
    {
        public MultipleModsInModpackDownloadStatus(int currentModCount, int totalModCount)
        {
            CurrentModCount = currentModCount;
            TotalModCount = totalModCount;
        }

        public int CurrentModCount { get; }

        public int TotalModCount { get; }
    }
}
