/*
 * Caches a software's version list after its first successful load and allows only one load at a
 * time. Subclasses supply only the loading, often through GetJsonAsync or GetStringAsync over the
 * shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace LorriVo.Core.Software
{
    /// <summary>
    /// A software whose version list comes from a web service: loaded once, the first time it is
    /// asked for; a failed load gives an empty list and is tried again next time.
    /// </summary>
    public abstract class SoftwareContextBase<TServer> : ISoftwareContext where TServer : Server
    {
        private readonly string _softwareId;
        private readonly SemaphoreSlim _loadLock = new SemaphoreSlim(1, 1);
        private IReadOnlyList<string>? _versions;

        protected SoftwareContextBase(string softwareId) => _softwareId = softwareId;

        public string GetSoftwareId() => _softwareId;

        public Type GetServerType() => typeof(TServer);

        public virtual Task<bool> TryInitializeAsync() => Task.FromResult(true);

        public async Task<IReadOnlyList<string>> GetSoftwareVersionsAsync()
        {
            // Fast path without the lock once a list is cached.
            if (_versions is not null)
                return _versions;
            await _loadLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // ??= inside the lock rechecks the cache, so callers that waited during a
                // successful load reuse its result instead of loading again.
                return _versions ??= await LoadSoftwareVersionsAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is System.Text.Json.JsonException || ex is InvalidOperationException || ex is FormatException)
            {
                // The listed network and parsing failures give an empty list and leave _versions
                // null, so the next call loads again. Any other exception reaches the caller, and
                // finally still frees the lock.
                return Array.Empty<string>();
            }
            finally
            {
                _loadLock.Release();
            }
        }

        protected abstract Task<IReadOnlyList<string>> LoadSoftwareVersionsAsync();

        protected static async Task<JsonNode?> GetJsonAsync(string url)
        {
            string text = await WTCore.HttpClient.GetStringAsync(url).ConfigureAwait(false);
            return JsonNode.Parse(text);
        }

        protected static Task<string> GetStringAsync(string url) => WTCore.HttpClient.GetStringAsync(url);
    }
}
