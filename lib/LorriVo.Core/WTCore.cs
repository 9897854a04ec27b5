using System;
using System.IO;
using System.Net.Http;

namespace LorriVo.Core
{
    /// <summary>
    /// Options of the core package.
    /// </summary>
    public static class WTCore
    {
        /// <summary>When set, a file already on disk whose hash is known is checked, and only
        /// downloaded again when it differs.</summary>
        public static bool CheckFileHashIfExist { get; set; }

        /// <summary>How long a download may go without receiving data.</summary>
        public static TimeSpan CDCDownloadTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>Where downloaded installers and version lists are kept between runs.</summary>
        public static string CachePath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");

        private static readonly Lazy<HttpClient> _httpClient = new Lazy<HttpClient>(() =>
        {
            var client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("LorriVo/1.0");
            return client;
        });

        /// <summary>The client every web request of the package goes through.</summary>
        public static HttpClient HttpClient => _httpClient.Value;
    }
}
