/*
 * Talks to a dynamic-DNS update service over HTTPS through one HttpClient whose default headers
 * carry a product User-Agent and XML Accept types. Register comes first: it checks the account,
 * keeps the username and password for GetHosts, and adds a Basic Authorization header that later
 * requests carry. GetHosts reads the account's host names from an XML settings reply. Sync and
 * SyncAddressAsync send an update request for a host name, without or with an explicit address.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using LorriVo.Common.Helpers;

namespace LorriVo.Windows.GUI.Utils
{
    internal sealed class NoIPClient : IDisposable
    {
        private const string Host = @"https://dynupdate.no-ip.com";
        /// <summary>
        /// The username fills the email parameter. These templates are completed with
        /// string.Format.
        /// </summary>
        private const string RegisterURL = @"/client/register.php?email={0}&pass={1}";
        private const string Sync_URL = @"/nic/update?hostname={0}";
        private const string Sync_URL_With_Address = @"/nic/update?hostname={0}&myip={1}";
        private const string Setting_URL = @"/settings.php?username={0}&pass={1}";

        private readonly HttpClient client;

        private string username;
        private string password;

        public NoIPClient()
        {
            client = new HttpClient
            {
                BaseAddress = new Uri(Host)
            };
            var headers = client.DefaultRequestHeaders;
            headers.Add("User-Agent", StringHelper.ConcatString("LorriVo/", Application.ProductVersion, " (Windows NT ", Environment.OSVersion.Version.ToString(), ") BuiltinDUC/1.1"));
            headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
            headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/xml"));
        }

        public async Task<bool> Register(string username, string password)
        {
            try
            {
                // External entity resolution is turned off for the parsed reply, as it is in
                // GetHosts.
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                XmlElement? element;
                // Null arguments are sent as empty values, and both are escaped for the query
                // string.
                using (Stream stream = await client.GetStreamAsync(string.Format(RegisterURL, Uri.EscapeDataString(username ?? string.Empty), Uri.EscapeDataString(password ?? string.Empty))))
                {
                    doc.Load(stream);
                }
                element = doc.DocumentElement;
                // Success needs a root element named client whose id and key children both have
                // text. A missing child throws, and the catch turns that into false.
                if (element.Name == "client")
                {
                    string id = element["id"].InnerText;
                    string key = element["key"].InnerText;
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(key))
                    {
                        this.username = username;
                        this.password = password;
                        // The credentials are the base64 of UTF-8 "username:password", and this
                        // header goes with every later request on the client.
                        client.DefaultRequestHeaders.Add("Authorization", StringHelper.ConcatString("Basic ", Convert.ToBase64String(Encoding.UTF8.GetBytes(StringHelper.ConcatString(username, ":", password)))));
                        return true;
                    }
                }
            }
            catch (Exception) { }
            // Any network, XML or lookup failure ends here as false.
            return false;
        }

        public async Task<string[]> GetHosts()
        {
            try
            {
                // Uses the credentials stored by Register; before Register succeeds they are sent
                // as empty values.
                using (var response = await client.GetAsync(string.Format(Setting_URL, Uri.EscapeDataString(username ?? string.Empty), Uri.EscapeDataString(password ?? string.Empty))))
                {
                    if (response.IsSuccessStatusCode && response.Content != null)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        {
                            XmlDocument doc = new XmlDocument { XmlResolver = null };
                            doc.Load(stream);

                            System.Collections.Generic.List<string> values = new System.Collections.Generic.List<string>();
                            // Each domain element gives a suffix and each host child a name, so
                            // domain "d" with host "h" yields "h.d".
                            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                            {
                                if (node.Name == "domain")
                                {
                                    string suffix = StringHelper.ConcatString(".", node.Attributes["name"].Value);
                                    foreach (XmlNode host in node.ChildNodes)
                                    {
                                        if (host.Name == "host")
                                        {
                                            values.Add(StringHelper.ConcatString(host.Attributes["name"].Value, suffix));
                                        }
                                    }
                                }
                            }
                            return values.ToArray();
                        }
                    }
                }
            }
            catch (Exception) { }
            // A non-success status, missing content or any error yields an empty array.
            return Array.Empty<string>();
        }

        public async Task<bool> Sync(string hostname)
        {
            // Unlike Register and GetHosts, request failures here are not caught and reach the
            // caller.
            using (HttpResponseMessage response = await client.GetAsync(string.Format(Sync_URL, hostname)))
            {
                return response.IsSuccessStatusCode;
            }
        }

        public async Task<bool> SyncAddressAsync(string hostname, IPAddress address)
        {
            // A null address, or one that is neither IPv4 nor IPv6, returns false without a
            // request.
            if (address is null)
            {
                return false;
            }
            switch (address.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                case AddressFamily.InterNetworkV6:
                    using (HttpResponseMessage response = await client.GetAsync(string.Format(Sync_URL_With_Address, hostname, address.ToString())))
                    {
                        return response.IsSuccessStatusCode;
                    }
                default:
                    return false;
            }
        }

        #region IDisposable
        private bool disposedValue = false;

        /// <summary>
        /// Disposal only releases the HttpClient. There is no finalizer, so this happens only
        /// through Dispose.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                client.Dispose();
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
