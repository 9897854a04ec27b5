/*
 * Talks to the Cloudflare v4 REST API through one HttpClient whose base address and authentication
 * headers are fixed in the constructor. GetZoneIdsAsync and GetRecordInZoneAsync read the first
 * page of a listing, then fetch the remaining pages by index and gather matching entries into a
 * pooled list that is copied out as an array. UpdateRecordAsync deep-clones a static JSON template
 * chosen by address family, fills in name and content, and sends it with PUT to the record's URL.
 * The private record structs map only the JSON fields these methods read. Dispose releases the
 * shared HttpClient, so no request can follow it.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

using LorriVo.Common;
using LorriVo.Common.Buffers;
using LorriVo.Common.Helpers;

namespace LorriVo.Windows.GUI.Utils.DDNS
{
    internal sealed class CloudflareClient: IDisposable
    {
        /// <summary>
        /// The trailing slash matters: relative paths such as "zones" are resolved against this
        /// base, and without the slash they would replace the "v4" segment instead of being
        /// appended to it.
        /// </summary>
        private const string HostUrl = "https://api.cloudflare.com/client/v4/";

        private const string ListZonesUrl = "zones";
        /// <summary>
        /// The first page is requested without a page parameter, and the indexed forms are used
        /// only from page 2 onward.
        /// </summary>
        private const string ListZonesUrl_WithPageIndex = "zones?page={0}";

        private const string UpdateRecordUrl = "zones/{0}/dns_records/{1}";

        /// <summary>
        /// Records come back sorted by name, 50 per page, which fixes how many pages the listing
        /// spans.
        /// </summary>
        private const string ListRecordsUrl = "zones/{0}/dns_records?order=name&per_page=50";
        private const string ListRecordsUrl_WithPageIndex = "zones/{0}/dns_records?order=name&per_page=50&page={1}";

        /// <summary>
        /// These templates are shared by every instance and are only ever deep-cloned, so
        /// concurrent updates never edit the same object.
        /// </summary>
        private static readonly JsonObject PostDNSRecordTemplateA;
        private static readonly JsonObject PostDNSRecordTemplateAAAA;
        static CloudflareClient()
        {
      // The ttl, priority and proxied values go out unchanged with every update, while name and
      // content are overwritten per call.
      PostDNSRecordTemplateA ??= new JsonObject
      {
        ["type"] = JsonValue.Create("A"),
        ["name"] = JsonValue.Create("placeholder"),
        ["content"] = JsonValue.Create("placeholder"),
        ["ttl"] = JsonValue.Create(300),
        ["priority"] = JsonValue.Create(0),
        ["proxied"] = JsonValue.Create(false)
      };
      PostDNSRecordTemplateAAAA ??= new JsonObject
      {
        ["type"] = JsonValue.Create("AAAA"),
        ["name"] = JsonValue.Create("placeholder"),
        ["content"] = JsonValue.Create("placeholder"),
        ["ttl"] = JsonValue.Create(300),
        ["priority"] = JsonValue.Create(0),
        ["proxied"] = JsonValue.Create(false)
      };
    }

        private readonly HttpClient client;

        public CloudflareClient(string AuthKey, string Email)
        {
            client = new HttpClient { BaseAddress = new Uri(HostUrl) };
            HttpRequestHeaders headers = client.DefaultRequestHeaders;
            // An Email of "*" switches to token authentication with a Bearer header; any other
            // value sends the key and email as separate headers.
            if (Email == "*")
                headers.Add("Authorization", "Bearer " + AuthKey);
            else
            {
                headers.Add("X-Auth-Key", AuthKey);
                headers.Add("X-Auth-Email", Email);
            }
        }

        public async ValueTask<string[]> GetZoneIdsAsync()
        {
            using Stream stream = await client.GetStreamAsync(ListZonesUrl).ConfigureAwait(false);
            // When success is false, an empty array is returned even if a result array is present.
            var (success, resultInfo, result) = JsonSerializer.Deserialize<ZoneRequestResult<Zone>>(stream);
            if (!success)
                return [];
            using PooledList<string> resultList = new PooledList<string>(result.Length);
            foreach (var (id, status) in result)
            {
                // Only zones whose status is "active" are kept.
                if (SequenceHelper.Equals(status, "active"))
                    resultList.Add(id);
            }
            int totalPage = resultInfo.TotalPages;
            // Page 1 has already been read, so with total_pages of 3 this requests pages 2 and 3;
            // a total of 0 or 1 skips the loop.
            for (int i = 2; i <= totalPage; i++)
            {
                using Stream tempStream = await client.GetStreamAsync(string.Format(ListZonesUrl_WithPageIndex, i)).ConfigureAwait(false);
                var (tempSuccess, _, tempResult) = JsonSerializer.Deserialize<ZoneRequestResult<Zone>>(tempStream);
                // A failed later page stops paging but keeps the entries already collected.
                if (!tempSuccess)
                    break;
                foreach (var (id, status) in tempResult)
                {
                    if (SequenceHelper.Equals(status, "active"))
                        resultList.Add(id);
                }
            }
            // The entries are copied to a fresh array because the pooled list is disposed when the
            // method returns.
            return resultList.ToArray();
        }
        public async ValueTask<(string recordName, string recordID)[]> GetRecordInZoneAsync(string zoneID)
        {
            using Stream stream = await client.GetStreamAsync(string.Format(ListRecordsUrl, zoneID)).ConfigureAwait(false);
            var (success, resultInfo, result) = JsonSerializer.Deserialize<RecordRequestResult<DnsRecord>>(stream);
            if (!success)
                return [];
            using PooledList<(string, string)> resultList = new PooledList<(string, string)>(result.Length);
            // Only records of type "A" are collected, and each tuple is ordered name first, then
            // id.
            foreach (var (id, name, recordType) in result)
            {
                if (SequenceHelper.Equals(recordType, "A"))
                    resultList.Add((name, id));
            }
            // RecordRequestResultInfo has no total_pages field, so the page count is computed from
            // total_count and per_page.
            int totalPage = MathHelper.CeilDiv(resultInfo.TotalCount, resultInfo.PerPage);
            for (int i = 2; i <= totalPage; i++)
            {
                using Stream tempStream = await client.GetStreamAsync(string.Format(ListRecordsUrl_WithPageIndex, zoneID, i)).ConfigureAwait(false);
                var (tempSuccess, _, tempResult) = JsonSerializer.Deserialize<RecordRequestResult<DnsRecord>>(tempStream);
                if (!tempSuccess)
                    break;
                foreach (var (id, name, recordType) in tempResult)
                {
                    if (SequenceHelper.Equals(recordType, "A"))
                        resultList.Add((name, id));
                }
            }
            return resultList.ToArray();
        }

        /// <summary>
        /// Returns false for a null address, an address that is neither IPv4 nor IPv6, or a clone
        /// that is not a JsonObject; otherwise it returns whether the PUT got a success status.
        /// </summary>
        public async Task<bool> UpdateRecordAsync(string zoneID, string recordID, string recordName, IPAddress? address)
        {
            if (address is null)
                return false;
            JsonObject? jsonObject;
            // IPv4 addresses take the "A" template and IPv6 addresses take the "AAAA" template.
            switch (address.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    jsonObject = PostDNSRecordTemplateA.DeepClone() as JsonObject;
                    break;
                case AddressFamily.InterNetworkV6:
                    jsonObject = PostDNSRecordTemplateAAAA.DeepClone() as JsonObject;
                    break;
                default:
                    return false;
            }
            if (jsonObject is null)
                return false;
            jsonObject["name"] = recordName;
            jsonObject["content"] = address.ToString();
            // The body is sent as raw UTF-8 bytes, and ByteArrayContent adds no Content-Type
            // header of its own.
            using var content = new ByteArrayContent(Encoding.UTF8.GetBytes(jsonObject.ToJsonString()));
            HttpResponseMessage message = await client.PutAsync(string.Format(UpdateRecordUrl, zoneID, recordID), content).ConfigureAwait(false);
            // Only the status code is checked; the response body is never read.
            return message.IsSuccessStatusCode;
        }

        public void Dispose()
        {
            client.Dispose();
        }

        private record struct ZoneRequestResult<T>(
            [property: JsonPropertyName("success")] bool Success,
            [property: JsonPropertyName("result_info")] ZoneRequestResultInfo ResultInfo,
            [property: JsonPropertyName("result")] T[] Result
        );

        /// <summary>
        /// Unlike the record listing, zone paging reads total_pages from this struct directly.
        /// </summary>
        private record struct ZoneRequestResultInfo(
            [property: JsonPropertyName("count")] int Count,
            [property: JsonPropertyName("page")] int Page,
            [property: JsonPropertyName("per_page")] int PerPage,
            [property: JsonPropertyName("total_count")] int TotalCount,
            [property: JsonPropertyName("total_pages")] int TotalPages
        );

        private record struct Zone(
            [property: JsonPropertyName("id")] string Id,
            [property: JsonPropertyName("status")] string Status
        );

        private record struct RecordRequestResult<T>(
            [property: JsonPropertyName("success")] bool Success,
            [property: JsonPropertyName("result_info")] RecordRequestResultInfo ResultInfo,
            [property: JsonPropertyName("result")] T[] Result
        );

        private record struct RecordRequestResultInfo(
            [property: JsonPropertyName("count")] int Count,
            [property: JsonPropertyName("page")] int Page,
            [property: JsonPropertyName("per_page")] int PerPage,
            [property: JsonPropertyName("total_count")] int TotalCount
        );

        /// <summary>
        /// GetRecordInZoneAsync compares Type with "A" to filter records, and it returns Name and
        /// Id.
        /// </summary>
        private record struct DnsRecord(
            [property: JsonPropertyName("id")] string Id,
            [property: JsonPropertyName("name")] string Name,
            [property: JsonPropertyName("type")] string Type
        );
    }
}
