/*
 * Builds the two IModpackProvider implementations, one for CurseForge and one for Modrinth, which
 * fetch JSON over the shared WTCore.HttpClient and map it to categories, modpack listings and
 * version listings. Each listing comes back as a PagedSession, which holds one loaded page plus
 * the delegate that loaded it. Every page move runs that delegate again for a clamped index and
 * returns a new session; the current session is not changed. CurseForge and Modrinth search fetch
 * each page from the server, while Modrinth versions are fetched once and cut into pages in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LorriVo.Core;
using LorriVo.PrivateComLib.Localization;

namespace LorriVo.Windows.Servers.Modpacks
{
    /// <summary>
    /// The modpack sites: CurseForge (its v1 API) and Modrinth (its v2 API), each from one base
    /// address.
    /// </summary>
    internal static class ModpackProviders
    {
        /// <summary>
        /// Every request URL in both providers starts with one of these addresses, with the path
        /// appended after a slash.
        /// </summary>
        public const string CurseForgeApiAddress = "https://api.curseforge.com/v1";
        public const string ModrinthApiAddress = "https://api.modrinth.com/v2";

        /// <summary>
        /// The display name is read from the localization provider once, here, and stored; the
        /// provider keeps that string from then on.
        /// </summary>
        public static IModpackProvider CreateCurseForgeProvider(ILocalizationProvider provider)
            => new CurseForgeProvider(provider["modpack_provider.curseforge"]);

        public static IModpackProvider CreateModrinthProvider(ILocalizationProvider provider)
            => new ModrinthProvider(provider["modpack_provider.modrinth"]);

        /// <summary>
        /// Items per page for every listing. It turns a page index into an item offset (page 2 →
        /// offset 40) and sets the page count.
        /// </summary>
        private const int PageSize = 20;

        private sealed class ModpackInfo : IProvidedModpackInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string IconUrl { get; set; }
        }

        private sealed class ModpackFileInfo : IProvidedModpackFileInfo
        {
            public string Name { get; set; }
            public DateTime ReleaseDate { get; set; }
            public int DownloadCount { get; set; }
            public string DownloadUrl { get; set; }
        }

        /// <summary>
        /// Id is CurseForge's numeric category id as text, or a Modrinth category name; each
        /// provider puts it into its own search request.
        /// </summary>
        private sealed class Category : IModpackCategory
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>A page of a listing, loaded by page index with the total count of items.</summary>
        private sealed class PagedSession<T> : IModpackProviderBrowsingSession, IModpackProviderBrowsingFilesSession
        {
            /// <summary>
            /// Takes a zero-based page index and returns that page's items and the total count
            /// across all pages. It is kept so that page moves reuse the same query.
            /// </summary>
            private readonly Func<int, Task<(T[] Items, int TotalCount)>> _loader;

            private PagedSession(Func<int, Task<(T[] Items, int TotalCount)>> loader, int pageIndex, T[] items, int totalCount)
            {
                _loader = loader;
                PageIndex = pageIndex;
                Items = items;
                // Ceiling division, never below 1. For example, a total of 45 gives (45 + 19) / 20
                // = 3 pages, 40 gives 2, and 0 gives 1, so an empty listing still has page 0.
                PageCount = Math.Max(1, (totalCount + PageSize - 1) / PageSize);
            }

            /// <summary>
            /// The first page is awaited before the session is built, so a session always holds
            /// loaded items. A failed request or parse error in the loader surfaces as an exception
            /// from this task.
            /// </summary>
            public static async Task<PagedSession<T>> LoadAsync(Func<int, Task<(T[] Items, int TotalCount)>> loader, int pageIndex)
            {
                var (items, totalCount) = await loader(pageIndex).ConfigureAwait(false);
                return new PagedSession<T>(loader, pageIndex, items, totalCount);
            }

            public T[] Items { get; }

            public int PageIndex { get; }

            public int PageCount { get; }

            /// <summary>
            /// The `as` cast works only when the items were built as IProvidedModpackInfo[]. On a
            /// files session the runtime array type is IProvidedModpackFileInfo[], so this yields
            /// an empty array; Files works the same way in reverse.
            /// </summary>
            public IProvidedModpackInfo[] Modpacks => Items as IProvidedModpackInfo[] ?? Array.Empty<IProvidedModpackInfo>();

            public IProvidedModpackFileInfo[] Files => Items as IProvidedModpackFileInfo[] ?? Array.Empty<IProvidedModpackFileInfo>();

            /// <summary>
            /// The target is clamped to 0..PageCount-1 using this session's page count. Previous on
            /// page 0 or Next on the last page therefore reloads the same page, and GoToPage(7)
            /// with 3 pages loads page 2. Each call makes a new request and a new session, whose
            /// PageCount comes from the new total.
            /// </summary>
            private async Task<PagedSession<T>> GoAsync(int pageIndex)
                => await LoadAsync(_loader, Math.Max(0, Math.Min(PageCount - 1, pageIndex))).ConfigureAwait(false);

            /// <summary>
            /// Explicit implementations let one class serve both the modpack and file session
            /// interfaces. All ten members route through GoAsync.
            /// </summary>
            async Task<IModpackProviderBrowsingSession> IPagedSession<IModpackProviderBrowsingSession>.FirstPageAsync() => await GoAsync(0);
            async Task<IModpackProviderBrowsingSession> IPagedSession<IModpackProviderBrowsingSession>.PreviousPageAsync() => await GoAsync(PageIndex - 1);
            async Task<IModpackProviderBrowsingSession> IPagedSession<IModpackProviderBrowsingSession>.NextPageAsync() => await GoAsync(PageIndex + 1);
            async Task<IModpackProviderBrowsingSession> IPagedSession<IModpackProviderBrowsingSession>.LastPageAsync() => await GoAsync(PageCount - 1);
            async Task<IModpackProviderBrowsingSession> IPagedSession<IModpackProviderBrowsingSession>.GoToPageAsync(int pageIndex) => await GoAsync(pageIndex);
            async Task<IModpackProviderBrowsingFilesSession> IPagedSession<IModpackProviderBrowsingFilesSession>.FirstPageAsync() => await GoAsync(0);
            async Task<IModpackProviderBrowsingFilesSession> IPagedSession<IModpackProviderBrowsingFilesSession>.PreviousPageAsync() => await GoAsync(PageIndex - 1);
            async Task<IModpackProviderBrowsingFilesSession> IPagedSession<IModpackProviderBrowsingFilesSession>.NextPageAsync() => await GoAsync(PageIndex + 1);
            async Task<IModpackProviderBrowsingFilesSession> IPagedSession<IModpackProviderBrowsingFilesSession>.LastPageAsync() => await GoAsync(PageCount - 1);
            async Task<IModpackProviderBrowsingFilesSession> IPagedSession<IModpackProviderBrowsingFilesSession>.GoToPageAsync(int pageIndex) => await GoAsync(pageIndex);
        }

        /// <summary>
        /// The whole body is read as a string and then parsed. GetStringAsync throws on a
        /// non-success status, and that exception reaches the caller.
        /// </summary>
        private static async Task<JsonNode> GetJsonAsync(HttpClient client, string url)
            => JsonNode.Parse(await client.GetStringAsync(url).ConfigureAwait(false));

        /// <summary>
        /// The value is parsed with the invariant culture and adjusted to UTC. A missing or
        /// unparsable value gives default(DateTime) instead of throwing.
        /// </summary>
        private static DateTime ParseDate(JsonNode node)
            => DateTime.TryParse(node?.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime date) ? date : default;

        /// <summary>CurseForge: modpacks are class 4471 of game 432 (Minecraft).</summary>
        private sealed class CurseForgeProvider : IModpackProvider
        {
            /// <summary>
            /// Fixed game and class filter, appended to the category and search requests but not to
            /// the per-modpack file requests.
            /// </summary>
            private const string Query = "gameId=432&classId=4471";

            public CurseForgeProvider(string name) => Name = name;

            public string Name { get; }

            /// <summary>
            /// No client is owned here; every request goes through the application-wide client from
            /// WTCore.
            /// </summary>
            public HttpClient HttpClient => WTCore.HttpClient;

            public async Task<IModpackCategory[]> GetModpackCategoriesAsync()
            {
                JsonNode root = await GetJsonAsync(HttpClient, $"{CurseForgeApiAddress}/categories?{Query}").ConfigureAwait(false);
                // A missing "data" array gives an empty result. Each entry is expected to have an
                // "id", and its numeric JSON value becomes text via ToString.
                return root?["data"]?.AsArray().Select(node => (IModpackCategory)new Category { Id = node["id"].ToString(), Name = node["name"]?.GetValue<string>() }).ToArray()
                    ?? Array.Empty<IModpackCategory>();
            }

            public async Task<IModpackProviderBrowsingSession> GetModpacksAsync(IModpackCategory category, string searchString)
            {
                // Built once and captured by the page loader, so every page repeats the same
                // filter. A null category or empty search adds nothing, and the search text is
                // escaped so spaces or '&' cannot split the query.
                string filter = (category is null ? string.Empty : "&categoryId=" + category.Id) +
                    (string.IsNullOrEmpty(searchString) ? string.Empty : "&searchFilter=" + Uri.EscapeDataString(searchString));
                return await PagedSession<IProvidedModpackInfo>.LoadAsync(async page =>
                {
                    // index is an item offset, not a page number: page 3 sends
                    // index=60&pageSize=20.
                    JsonNode root = await GetJsonAsync(HttpClient, $"{CurseForgeApiAddress}/mods/search?{Query}{filter}&sortField=2&sortOrder=desc&index={page * PageSize}&pageSize={PageSize}").ConfigureAwait(false);
                    IProvidedModpackInfo[] items = root?["data"]?.AsArray().Select(node => (IProvidedModpackInfo)new ModpackInfo
                    {
                        Id = node["id"].ToString(),
                        Name = node["name"]?.GetValue<string>(),
                        Description = node["summary"]?.GetValue<string>(),
                        IconUrl = node["logo"]?["thumbnailUrl"]?.GetValue<string>(),
                    }).ToArray() ?? Array.Empty<IProvidedModpackInfo>();
                    // When pagination.totalCount is absent, the item count on this page is used as
                    // the total, which makes the listing one page long.
                    return (items, root?["pagination"]?["totalCount"]?.GetValue<int>() ?? items.Length);
                }, 0).ConfigureAwait(false);
            }

            public async Task<IModpackProviderBrowsingFilesSession> GetModpackVersionsAsync(IProvidedModpackInfo modpack)
            {
                return await PagedSession<IProvidedModpackFileInfo>.LoadAsync(async page =>
                {
                    // modpack.Id is the numeric id set by GetModpacksAsync. The files endpoint is
                    // addressed by it directly, without the game/class filter.
                    JsonNode root = await GetJsonAsync(HttpClient, $"{CurseForgeApiAddress}/mods/{modpack.Id}/files?index={page * PageSize}&pageSize={PageSize}").ConfigureAwait(false);
                    IProvidedModpackFileInfo[] items = root?["data"]?.AsArray().Select(node => (IProvidedModpackFileInfo)new ModpackFileInfo
                    {
                        // The display name is preferred; the raw file name is used when the
                        // display name is absent.
                        Name = node["displayName"]?.GetValue<string>() ?? node["fileName"]?.GetValue<string>(),
                        ReleaseDate = ParseDate(node["fileDate"]),
                        DownloadCount = node["downloadCount"]?.GetValue<int>() ?? 0,
                        DownloadUrl = node["downloadUrl"]?.GetValue<string>(),
                    }).ToArray() ?? Array.Empty<IProvidedModpackFileInfo>();
                    // Same fallback as the search: without a pagination total, this page's length
                    // becomes the total.
                    return (items, root?["pagination"]?["totalCount"]?.GetValue<int>() ?? items.Length);
                }, 0).ConfigureAwait(false);
            }

            /// <summary>
            /// Resolves a download address from the project and file ids that ModpackManifest reads
            /// from a CurseForge manifest. It returns the "data" string, or null when it is absent.
            /// </summary>
            public async Task<string> GetModFileDownloadUrlAsync(long projectId, long fileId)
            {
                JsonNode root = await GetJsonAsync(HttpClient, $"{CurseForgeApiAddress}/mods/{projectId}/files/{fileId}/download-url").ConfigureAwait(false);
                return root?["data"]?.GetValue<string>();
            }
        }

        /// <summary>Modrinth: modpacks are projects of type "modpack".</summary>
        private sealed class ModrinthProvider : IModpackProvider
        {
            public ModrinthProvider(string name) => Name = name;

            public string Name { get; }

            public HttpClient HttpClient => WTCore.HttpClient;

            public async Task<IModpackCategory[]> GetModpackCategoriesAsync()
            {
                // This endpoint returns categories of every project type, so the list is filtered
                // to modpack categories below.
                JsonNode root = await GetJsonAsync(HttpClient, $"{ModrinthApiAddress}/tag/category").ConfigureAwait(false);
                // Modrinth categories are identified by name, so the name serves as both Id and
                // label and goes into the search facet unchanged.
                return root?.AsArray().Where(node => node?["project_type"]?.GetValue<string>() == "modpack")
                    .Select(node => (IModpackCategory)new Category { Id = node["name"].GetValue<string>(), Name = node["name"].GetValue<string>() }).ToArray()
                    ?? Array.Empty<IModpackCategory>();
            }

            public async Task<IModpackProviderBrowsingSession> GetModpacksAsync(IModpackCategory category, string searchString)
            {
                // Builds one inner list per condition. With category Id "tech" the result is
                // [["project_type:modpack"],["categories:tech"]]. The whole string is escaped once
                // below as a single parameter.
                string facets = "[[\"project_type:modpack\"]" + (category is null ? string.Empty : ",[\"categories:" + category.Id + "\"]") + "]";
                string query = string.IsNullOrEmpty(searchString) ? string.Empty : "&query=" + Uri.EscapeDataString(searchString);
                return await PagedSession<IProvidedModpackInfo>.LoadAsync(async page =>
                {
                    // offset counts items, so page 1 sends offset=20&limit=20.
                    JsonNode root = await GetJsonAsync(HttpClient, $"{ModrinthApiAddress}/search?facets={Uri.EscapeDataString(facets)}{query}&offset={page * PageSize}&limit={PageSize}").ConfigureAwait(false);
                    IProvidedModpackInfo[] items = root?["hits"]?.AsArray().Select(node => (IProvidedModpackInfo)new ModpackInfo
                    {
                        Id = node["project_id"]?.GetValue<string>(),
                        Name = node["title"]?.GetValue<string>(),
                        Description = node["description"]?.GetValue<string>(),
                        IconUrl = node["icon_url"]?.GetValue<string>(),
                    }).ToArray() ?? Array.Empty<IProvidedModpackInfo>();
                    // total_hits gives the page count; if it is missing, this page's length is
                    // used.
                    return (items, root?["total_hits"]?.GetValue<int>() ?? items.Length);
                }, 0).ConfigureAwait(false);
            }

            /// <summary>
            /// One request is made when the session is created. Later page moves only re-slice the
            /// captured array and make no further requests.
            /// </summary>
            public async Task<IModpackProviderBrowsingFilesSession> GetModpackVersionsAsync(IProvidedModpackInfo modpack)
            {
                // Modrinth lists every version at once; the pages are cut from that list.
                JsonNode root = await GetJsonAsync(HttpClient, $"{ModrinthApiAddress}/project/{modpack.Id}/version").ConfigureAwait(false);
                IProvidedModpackFileInfo[] all = root?.AsArray().Select(node =>
                {
                    // The file flagged primary is preferred, then the first file. A version with
                    // no files ends up with a null DownloadUrl.
                    JsonNode file = node["files"]?.AsArray().FirstOrDefault(f => f?["primary"]?.GetValue<bool>() == true) ?? node["files"]?.AsArray().FirstOrDefault();
                    return (IProvidedModpackFileInfo)new ModpackFileInfo
                    {
                        Name = node["name"]?.GetValue<string>() ?? node["version_number"]?.GetValue<string>(),
                        ReleaseDate = ParseDate(node["date_published"]),
                        DownloadCount = node["downloads"]?.GetValue<int>() ?? 0,
                        DownloadUrl = file?["url"]?.GetValue<string>(),
                    };
                }).ToArray() ?? Array.Empty<IProvidedModpackFileInfo>();
                // The loader slices the captured array. Page 1 of 45 items is Skip(20).Take(20),
                // items 20–39. Passing all.Length as the total makes PageCount cover the whole
                // list.
                return await PagedSession<IProvidedModpackFileInfo>.LoadAsync(page =>
                    Task.FromResult((all.Skip(page * PageSize).Take(PageSize).ToArray(), all.Length)), 0).ConfigureAwait(false);
            }

            /// <summary>
            /// Modrinth mod entries already carry direct download URLs (ModpackManifest reads them
            /// from "downloads"), so this id-based lookup always returns null.
            /// </summary>
            public Task<string> GetModFileDownloadUrlAsync(long projectId, long fileId) => Task.FromResult<string>(null);
        }
    }
}
