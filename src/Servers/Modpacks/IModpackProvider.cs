using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace LorriVo.Windows.Servers.Modpacks
{
    /// <summary>A modpack on a modpack site.</summary>
    public interface IProvidedModpackInfo
    {
        string Id { get; }

        string Name { get; }

        string Description { get; }

        string IconUrl { get; }
    }

    /// <summary>One version (file) of a modpack.</summary>
    public interface IProvidedModpackFileInfo
    {
        string Name { get; }

        DateTime ReleaseDate { get; }

        int DownloadCount { get; }

        /// <summary>Where the modpack file is downloaded from (null when the site gives no address).</summary>
        string DownloadUrl { get; }
    }

    public interface IModpackCategory
    {
        string Id { get; }

        string Name { get; }
    }

    /// <summary>A page of a listing and the way to other pages; PageIndex counts from 0.</summary>
    public interface IPagedSession<TSession>
    {
        int PageIndex { get; }

        int PageCount { get; }

        Task<TSession> FirstPageAsync();

        Task<TSession> PreviousPageAsync();

        Task<TSession> NextPageAsync();

        Task<TSession> LastPageAsync();

        Task<TSession> GoToPageAsync(int pageIndex);
    }

    /// <summary>A page of the modpacks a search found.</summary>
    public interface IModpackProviderBrowsingSession : IPagedSession<IModpackProviderBrowsingSession>
    {
        IProvidedModpackInfo[] Modpacks { get; }
    }

    /// <summary>A page of the versions of a modpack.</summary>
    public interface IModpackProviderBrowsingFilesSession : IPagedSession<IModpackProviderBrowsingFilesSession>
    {
        IProvidedModpackFileInfo[] Files { get; }
    }

    /// <summary>
    /// A modpack site: its categories, a search over its modpacks, the versions of a modpack, and
    /// where a file of a mod in a modpack is downloaded from.
    /// </summary>
    public interface IModpackProvider
    {
        string Name { get; }

        HttpClient HttpClient { get; }

        Task<IModpackCategory[]> GetModpackCategoriesAsync();

        /// <summary>The first page of modpacks of <paramref name="category"/> (null for all) that
        /// match <paramref name="searchString"/>.</summary>
        Task<IModpackProviderBrowsingSession> GetModpacksAsync(IModpackCategory category, string searchString);

        Task<IModpackProviderBrowsingFilesSession> GetModpackVersionsAsync(IProvidedModpackInfo modpack);

        /// <summary>The download address of file <paramref name="fileId"/> of project
        /// <paramref name="projectId"/> (for manifests that name mods by their ids).</summary>
        Task<string> GetModFileDownloadUrlAsync(long projectId, long fileId);
    }
}
