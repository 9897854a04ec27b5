/*
 * Holds the main window's page indices and the No-IP and Cloudflare login flows for the DDNS
 * settings. Each login context carries the window, the credentials and the element that started
 * the attempt. LoginAsync creates the provider client on the window and fills that provider's
 * domain list box with hosts. When no sender is given, it also re-checks hosts saved under the
 * provider's connectedHosts setting. On success the login button switches to logout and the
 * credential boxes refuse edits; on failure the button is reset to login. The file also lists
 * servers from both server lists and starts servers on startup after a short delay.
 */
using ConcreteUI.Controls;
using ConcreteUI.Window;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LorriVo.Core;
using LorriVo.PrivateComLib;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.GUI.Utils.DDNS;
using LorriVo.Windows.Native;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class MainWindow : TabbedWindow
    {
        private enum Page
        {
            /// <summary>
            /// -1 marks no page, so the real pages count up from 0 and can index arrays.
            /// </summary>
            None = -1,
            Status,
            ServerList,
            ModpackServerList,
            ScheduledTaskList,
            Setting,

            /// <summary>
            /// _Last equals the number of pages (5), and _ArrayLast is the highest valid index (4).
            /// </summary>
            _Last,
            _ArrayLast = _Last - 1
        }

        private enum SettingPage
        {
            None = -1,
            Generics,
            Window,
            JavaEnv,
            DDNS,
            Advanced,

            /// <summary>
            /// _Last equals the number of setting pages (5).
            /// </summary>
            _Last
        }

        private sealed class NoIPLoginContext
        {
            public MainWindow _this;
            public string username;
            public string password;
            /// <summary>
            /// A null sender marks a login that no user triggered: saved checks are restored and no
            /// failure message is shown.
            /// </summary>
            public UIElement sender;

            internal async Task LoginAsync()
            {
                // The new client replaces the window's client before Register runs, so it stays
                // stored even when the login fails.
                _this.noIPClient = new NoIPClient();
                try
                {
                    // Register returning false takes the failure path below, the same as a
                    // rejected login.
                    if (await _this.noIPClient.Register(username, password))
                    {
                        IList<string> items = _this.noIPDomainListBox.Items;
                        foreach (string item in await _this.noIPClient.GetHosts())
                        {
                            items.Add(item);
                        }
                        if (sender is null)
                        {
                            if (AppSetting.Current["noIP.connectedHosts"] is JsonArray jArray)
                            {
                                for (int i = 0, count = jArray.Count; i < count; i++)
                                {
                                    if (jArray[i] is JsonValue jsonValue && jsonValue.GetValueKind() == JsonValueKind.String)
                                    {
                                        // Saved names must match a host exactly; saved hosts the
                                        // account no longer returns are skipped.
                                        int index = items.IndexOf(jsonValue.ToString());
                                        if (index >= 0)
                                        {
                                            _this.noIPDomainListBox.SetChecked(index, true);
                                        }
                                    }
                                }
                                // The selection handler runs once after all checks are set, not
                                // once for each checked item.
                                _this.DomainListBox_SelectedIndicesChanged(null, EventArgs.Empty);
                            }
                        }
                        _this.noIPLoginButton.Text = _this._localizationProvider["main_window.no_ip_logout"];
                        // While logged in, the cancel handler blocks typing into the credential
                        // boxes.
                        _this.noIPUsernameBox.TextChanging += GlobalEventHandlers.CancelableEventHandler_Cancel;
                        _this.noIPPasswordBox.TextChanging += GlobalEventHandlers.CancelableEventHandler_Cancel;
                        _this.noIPLoginButton.Click += _this.NoIPLoginButton_ClickToSignOut;
                    }
                    else
                    {
                        _this.noIPLoginButton.Text = _this._localizationProvider["main_window.no_ip_login"];
                        if (sender is not null)
                            _this.Invoke(new Action(ShowLoginFailedMessage));
                        _this.noIPLoginButton.Click += _this.NoIPLoginButton_Click;
                    }
                }
                catch (NullReferenceException) { }
            }

            internal void ShowLoginFailedMessage()
            {
                User32.MessageBox(_this.Handle, _this._localizationProvider["message.no_ip_login_failed"], "LorriVo", MessageBoxFlags.IconHand);
            }
        }

        private sealed class CloudflareLoginContext
        {
            public MainWindow _this;
            public string apiKey;
            public string username;
            public UIElement sender;

            internal async Task LoginAsync()
            {
                try
                {
                    // An existing map is reused but cleared below, so records from an earlier
                    // login don't linger.
                    Dictionary<string, (string, string)> idMap = _this.cloudflareHostDict;
                    CloudflareClient client = new CloudflareClient(apiKey, username);
                    _this.cloudflareClient = client;
                    if (idMap is null)
                    {
                        idMap = new Dictionary<string, (string, string)>();
                        _this.cloudflareHostDict = idMap;
                    }
                    else
                    {
                        idMap.Clear();
                    }

                    IList<string> items = _this.cloudFlareDomainListBox.Items;
                    // Zones are awaited one after another, and their records are added in the
                    // order they arrive.
                    foreach (string zoneId in await client.GetZoneIdsAsync())
                    {
                        foreach ((string recordName, string ipAddr) in await client.GetRecordInZoneAsync(zoneId))
                        {
                            // The map links a record name to its IP address and zone id. If two
                            // zones hold the same name, the map keeps the last one while the list
                            // box shows both.
                            idMap[recordName] = (ipAddr, zoneId);
                            items.Add(recordName);
                        }
                    }
                    if (sender is null)
                    {
                        // Restoring saved checks works the same way as in the No-IP context, but
                        // reads the Cloudflare key.
                        if (AppSetting.Current["cloudFlare.connectedHosts"] is JsonArray jArray)
                        {
                            for (int i = 0, count = jArray.Count; i < count; i++)
                            {
                                if (jArray[i] is JsonValue jsonValue && jsonValue.GetValueKind() == JsonValueKind.String)
                                {
                                    int index = items.IndexOf(jsonValue.ToString());
                                    if (index >= 0)
                                    {
                                        _this.cloudFlareDomainListBox.SetChecked(index, true);
                                    }
                                }
                            }
                            _this.DomainListBox_SelectedIndicesChanged(null, EventArgs.Empty);
                        }
                    }
                    _this.cloudFlareLoginButton.Text = _this._localizationProvider["main_window.cloudflare_logout"];
                    _this.cloudFlareUsernameBox.TextChanging += GlobalEventHandlers.CancelableEventHandler_Cancel;
                    _this.cloudFlareAPIKeyBox.TextChanging += GlobalEventHandlers.CancelableEventHandler_Cancel;
                    _this.cloudFlareLoginButton.Click += _this.CloudFlareLoginButton_ClickToSignOut;
                }
                catch (Exception)
                {
                    // Any exception lands here, including one partway through listing zones. Names
                    // already added stay in the list box.
                    _this.cloudFlareLoginButton.Text = _this._localizationProvider["main_window.cloudflare_login"];
                    if (sender is not null)
                        _this.Invoke(new Action(ShowLoginFailedMessage));
                    _this.cloudFlareLoginButton.Click += _this.CloudFlareLoginButton_Click;
                }
            }

            internal void ShowLoginFailedMessage()
            {
                User32.MessageBox(_this.Handle, _this._localizationProvider["message.cloudflare_login_failed"], "LorriVo", MessageBoxFlags.IconHand);
            }
        }

        /// <summary>
        /// Yields lazily over the plain server list, then the modpack list. Each list's count is
        /// read once before it is walked.
        /// </summary>
        private IEnumerable<Server> EnumerateAllServers()
        {
            IReadOnlyList<Server> servers = serverList.Servers;
            int count = servers.Count;
            for (int i = 0; i < count; i++)
            {
                yield return servers[i];
            }
            servers = modpackServerList.Servers;
            count = servers.Count;
            for (int i = 0; i < count; i++)
            {
                yield return servers[i];
            }
        }

        private async void StartServerWhenStartup()
        {
            // Startup work waits 100 ms, then handles plain servers before modpack servers.
            await Task.Delay(100);
            StartServerWhenStartupCore(serverList);
            StartServerWhenStartupCore(modpackServerList);
        }
    }
}
