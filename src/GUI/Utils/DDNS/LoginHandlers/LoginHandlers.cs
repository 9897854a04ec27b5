using System;
using System.Threading.Tasks;

using LorriVo.Common.Api.DDNS;

namespace LorriVo.Windows.GUI.Utils.DDNS.LoginHandlers
{
    /// <summary>Signs in to No-IP; the client, or null when the sign-in fails.</summary>
    internal static class NoIPLoginHandler
    {
        public static async Task<NoIPClient?> LoginAsync(string username, string password)
        {
            NoIPClient client = new NoIPClient();
            if (await client.Register(username, password))
                return client;
            client.Dispose();
            return null;
        }

        /// <summary>Hands each host of the account to <paramref name="onRecord"/>; No-IP hosts are A records.</summary>
        public static async Task LoadHostnamesAsync(this NoIPClient client, Action<DomainRecord> onRecord)
        {
            foreach (string host in await client.GetHosts())
                onRecord(new DomainRecord(DomainRecordType.A, host));
        }
    }

    /// <summary>Signs in to Cloudflare with an e-mail and API key; the client, or null when the
    /// key is refused.</summary>
    internal static class CloudflareLoginHandler
    {
        public static async Task<CloudflareClient?> LoginAsync(string email, string apiKey)
        {
            CloudflareClient client = new CloudflareClient(apiKey, email);
            try
            {
                await client.GetZoneIdsAsync();
                return client;
            }
            catch (Exception)
            {
                client.Dispose();
                return null;
            }
        }

        /// <summary>Hands each A record of every active zone to <paramref name="onRecord"/>.</summary>
        public static async Task LoadHostnamesAsync(this CloudflareClient client, Action<DomainRecord> onRecord)
        {
            foreach (string zoneId in await client.GetZoneIdsAsync())
            {
                foreach ((string recordName, string recordId) in await client.GetRecordInZoneAsync(zoneId))
                    onRecord(new DomainRecord(DomainRecordType.A, recordName, zoneId, recordId));
            }
        }
    }
}
