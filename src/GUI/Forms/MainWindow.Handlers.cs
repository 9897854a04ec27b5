/*
 * These are event handlers and helpers for the main window. They answer failed update checks, open
 * server context menus for each list, and drop closed console and setting windows from their
 * dictionaries. They also run the No-IP and Cloudflare sign-in cycles and keep the DDNS, network
 * and system status texts current. DDNS updates all hang off one shared cooldown: changing the
 * selected domains sets it to 5, a one-second thread-pool timer counts it down, zero starts
 * UpdateDDNSRecords, and a finished round sets it to 300. The external address is fetched at most
 * every 30 minutes unless forced, and closing the window asks for confirmation while the job
 * object still holds processes.
 */
using ConcreteUI.Controls;
using ConcreteUI.Controls.ContextMenu;
using ConcreteUI.Graphics;
using ConcreteUI.Theme;
using ConcreteUI.Window;
using LorriVo.Common;
using LorriVo.Common.Api;
using LorriVo.Common.Api.DDNS;
using LorriVo.Common.Buffers;
using LorriVo.Common.Collections;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Structures;
using LorriVo.Common.Text;
using LorriVo.Common.Windows.Structures;
using LorriVo.Core;
using LorriVo.PrivateComLib;
using LorriVo.PrivateComLib.Extensions;
using LorriVo.PrivateComLib.Helpers;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows;
using LorriVo.Windows.GUI;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Forms;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.GUI.Utils.DDNS;
using LorriVo.Windows.NativeHelpers;
using LorriVo.Windows.Native;
using LorriVo.Windows.Servers;
using LorriVo.Windows.GUI.Utils.DDNS.LoginHandlers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;
using MouseInteractEventArgs = ConcreteUI.Controls.MouseInteractEventArgs;
using MouseInteractEventHandler = ConcreteUI.Controls.UIElement.MouseInteractEventHandler;
using Button = ConcreteUI.Controls.Button;
using Timer = System.Threading.Timer;
using TaskBarProgressFlags = LorriVo.Windows.Native.TaskBarProgressFlags;
using StaticResources = LorriVo.Windows.GUI.Utils.StaticResources;
using DialogResult = LorriVo.Windows.Native.DialogCommandId;
using DomainRecord = LorriVo.Common.Api.DDNS.DomainRecord;

namespace LorriVo.Windows.GUI.Forms
{
    internal sealed partial class MainWindow : TabbedWindow
    {
        /// <summary>
        /// Runs when an update's verification fails. The taskbar progress shows as paused only
        /// while the modal message box waits for the user.
        /// </summary>
        private void ServerUpdateVerifyFailedCallback(string message, ValidateFailedCallbackEventArgs callbackEventArgs)
        {
            TaskbarManager taskbarManager = _taskbarManager!;
            // Only the Paused bit is set here, and only that bit is cleared after the dialog, so
            // any other progress flags keep their state.
            taskbarManager.ProgressStates |= TaskBarProgressFlags.Paused;
            // The dialog offers abort, retry and ignore. Abort (or Cancel) cancels the update and
            // Retry retries it; any other answer, including the default third button, ignores the
            // failed check.
            DialogResult returnValue = User32.MessageBox(this.Handle, message, "LorriVo", MessageBoxFlags.AbortRetryIgnore | MessageBoxFlags.IconHand | MessageBoxFlags.IconQuestion | MessageBoxFlags.DefaultButton3);
            taskbarManager.ProgressStates &= ~TaskBarProgressFlags.Paused;
            switch (returnValue)
            {
                case DialogCommandId.Abort:
                case DialogCommandId.Cancel:
                    callbackEventArgs.Cancel();
                    break;
                case DialogCommandId.Retry:
                    callbackEventArgs.Retry();
                    break;
                default:
                    callbackEventArgs.Ignore();
                    break;
            }
        }

        /// <summary>
        /// Each of the two lists gets its own ServerListController, created on the first request
        /// and cached. Later menus for that list reuse it, and SetServer only retargets it to the
        /// clicked server. A sender that is neither list opens no menu.
        /// </summary>
        private void ServerList_RequestServerContextMenu(ServerList sender, Server server)
        {
            ServerListController controller;
            if (ReferenceEquals(sender, serverList))
            {
                serverListController ??= new ServerListController(this, serverList)!;
                controller = serverListController;
            }
            else if (ReferenceEquals(sender, modpackServerList))
            {
                modpackServerListController ??= new ServerListController(this, modpackServerList);
                controller = modpackServerListController;
            }
            else
            {
                return;
            }
            controller.SetServer(server);
            // The cursor position is turned into client coordinates and floored to whole pixels,
            // e.g. (120.7, 45.2) becomes (120, 45).
            PointF point = PointToClient(Control.MousePosition);
            this.OpenContextMenu(controller.ContextMenuItems, new Point((int)Math.Floor(point.X), (int)Math.Floor(point.Y)));
        }

        /// <summary>
        /// Unsubscribes first, then hands the entry keyed by the console's Server to
        /// TryRemoveAndDispose.
        /// </summary>
        private void ServerConsole_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (sender is not ServerConsole serverConsole)
                return;
            serverConsole.FormClosed -= ServerConsole_FormClosed;
            consoleDict.TryRemoveAndDispose(serverConsole.Server);
        }

        /// <summary>
        /// Same cleanup as for consoles, applied to settingWindowDict and keyed by the setting
        /// window's Server.
        /// </summary>
        private void SettingWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (sender is not SettingWindow settingWindow)
                return;
            settingWindow.FormClosed -= SettingWindow_FormClosed;
            settingWindowDict.TryRemoveAndDispose(settingWindow.Server);
        }

        /// <summary>
        /// Starts a No-IP sign-in; with an empty username or password nothing changes. The click
        /// handler is detached while the sign-in runs, so further clicks start no second attempt.
        /// </summary>
        private void NoIPLoginButton_Click(UIElement sender, in MouseInteractEventArgs e)
        {
            string username = noIPUsernameBox.Text;
            string password = noIPPasswordBox.Text;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return;
            noIPLoginButton.Click -= NoIPLoginButton_Click;
            noIPLoginButton.Text = _localizationProvider["main_window.no_ip_login.progress"];
            noIPDomainListBox.Items.Clear();
            // Everything in this delegate, including the control updates, runs on a thread-pool
            // task rather than on the window's thread.
            Task.Run(async delegate
            {
                NoIPClient client = noIPClient = await NoIPLoginHandler.LoginAsync(username, password);
                // The field and the local hold the same result that was just assigned, so checking
                // either one detects a failed login.
                if (noIPClient is null)
                {
                    User32.MessageBox(this.Handle, _localizationProvider["message.login_failed", "NO-IP"], "LorriVo", MessageBoxFlags.IconError | MessageBoxFlags.Ok);
                    // Removing the handler before adding it back avoids stacking a second
                    // subscription if it is already attached.
                    noIPLoginButton.Click -= NoIPLoginButton_Click;
                    noIPLoginButton.Text = _localizationProvider["main_window.no_ip_login"];
                    noIPLoginButton.Click += NoIPLoginButton_Click;
                    return;
                }
                // On success the button becomes a sign-out button, and the shared cancel handler
                // is hooked to TextChanging of both credential boxes; sign-out unhooks it again.
                noIPLoginButton.Text = _localizationProvider["main_window.no_ip_logout"];
                noIPLoginButton.Click += NoIPLoginButton_ClickToSignOut;
                noIPUsernameBox.TextChanging += GlobalEventHandlers.CancelableEventHandler_Cancel;
                noIPPasswordBox.TextChanging += GlobalEventHandlers.CancelableEventHandler_Cancel;
                // Called for each record that LoadHostnamesAsync reports; only A records reach the
                // list box, by host name.
                void eventHandler(DomainRecord record)
                {
                    if (record.Type != DomainRecordType.A)
                        return;
                    noIPDomainListBox.Items.Add(record.HostName);
                }
                await client.LoadHostnamesAsync(eventHandler);
            });
        }

        /// <summary>
        /// Signs out of No-IP without a network call. The client is dropped, the list is emptied,
        /// and the selection handler is called directly with a null sender so the DDNS task count
        /// and timer follow the emptied list. The handlers are then swapped back so the next click
        /// logs in again.
        /// </summary>
        private void NoIPLoginButton_ClickToSignOut(UIElement sender, in MouseInteractEventArgs e)
        {
            noIPClient = null;
            noIPDomainListBox.Items.Clear();
            DomainListBox_SelectedIndicesChanged(null, EventArgs.Empty);
            noIPLoginButton.Text = _localizationProvider["main_window.no_ip_login"];
            noIPUsernameBox.TextChanging -= GlobalEventHandlers.CancelableEventHandler_Cancel;
            noIPPasswordBox.TextChanging -= GlobalEventHandlers.CancelableEventHandler_Cancel;
            noIPLoginButton.Click -= NoIPLoginButton_ClickToSignOut;
            noIPLoginButton.Click += NoIPLoginButton_Click;
        }

        /// <summary>
        /// Same sign-in cycle as for No-IP, with an API key instead of a password. The host
        /// dictionary is created once and keeps its instance across sign-ins. It maps each listed
        /// host name to the record and zone ids that UpdateDDNSRecords needs.
        /// </summary>
        private void CloudFlareLoginButton_Click(UIElement sender, in MouseInteractEventArgs e)
        {
            string username = cloudFlareUsernameBox.Text;
            string apiKey = cloudFlareAPIKeyBox.Text;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(apiKey))
                return;
            cloudFlareLoginButton.Click -= CloudFlareLoginButton_Click;
            cloudFlareLoginButton.Text = _localizationProvider["main_window.cloudflare_login.progress"];
            cloudFlareDomainListBox.Items.Clear();
            cloudflareHostDict ??= new Dictionary<string, (string?, string)>();
            Task.Run(async delegate
            {
                CloudflareClient client = this.cloudflareClient = await CloudflareLoginHandler.LoginAsync(username, apiKey);
                if (cloudflareClient is null)
                {
                    User32.MessageBox(this.Handle, _localizationProvider["message.login_failed", "CloudFlare"], "LorriVo", MessageBoxFlags.IconError | MessageBoxFlags.Ok);
                    cloudFlareLoginButton.Click -= CloudFlareLoginButton_Click;
                    cloudFlareLoginButton.Text = _localizationProvider["main_window.cloudflare_login"];
                    cloudFlareLoginButton.Click += CloudFlareLoginButton_Click;
                    return;
                }
                cloudFlareLoginButton.Text = _localizationProvider["main_window.cloudflare_logout"];
                cloudFlareLoginButton.Click += CloudFlareLoginButton_ClickToSignOut;
                cloudFlareUsernameBox.TextChanging += GlobalEventHandlers.CancelableEventHandler_Cancel;
                cloudFlareAPIKeyBox.TextChanging += GlobalEventHandlers.CancelableEventHandler_Cancel;
                // Besides listing each A record, this stores its (recordId, zoneId) pair; a
                // repeated host name overwrites the earlier pair.
                void eventHandler(DomainRecord record)
                {
                    if (record.Type != DomainRecordType.A)
                        return;
                    string hostName = record.HostName, zoneId = record.ZoneId!, recordId = record.RecordId;
                    // The "." entry is listed but gets no ids, so selecting it never yields an
                    // update request.
                    if (hostName != ".")
                        cloudflareHostDict[hostName] = (recordId, zoneId);
                    cloudFlareDomainListBox.Items.Add(hostName);
                }
                await client.LoadHostnamesAsync(eventHandler);
            });
        }

        /// <summary>
        /// The Cloudflare client is disposed before it is dropped, and the host ids are cleared
        /// with it. The selection handler then recomputes the task count for the emptied list, and
        /// the handlers are swapped back to login.
        /// </summary>
        private void CloudFlareLoginButton_ClickToSignOut(UIElement sender, in MouseInteractEventArgs e)
        {
            cloudflareClient?.Dispose();
            cloudflareClient = null;
            cloudflareHostDict?.Clear();
            cloudFlareDomainListBox.Items.Clear();
            DomainListBox_SelectedIndicesChanged(null, EventArgs.Empty);
            cloudFlareLoginButton.Text = _localizationProvider["main_window.cloudflare_login"];
            cloudFlareUsernameBox.TextChanging -= GlobalEventHandlers.CancelableEventHandler_Cancel;
            cloudFlareAPIKeyBox.TextChanging -= GlobalEventHandlers.CancelableEventHandler_Cancel;
            cloudFlareLoginButton.Click -= CloudFlareLoginButton_ClickToSignOut;
            cloudFlareLoginButton.Click += CloudFlareLoginButton_Click;
        }

        /// <summary>
        /// Recomputes how many hosts are selected across both providers and, if any are, restarts
        /// the countdown at 5 seconds on every change. A cooldown of -1 marks a stopped timer, so
        /// only then is an existing timer rescheduled; a new timer first fires after 1000 ms and
        /// then every 1000 ms. With nothing selected, the due time -1 (Timeout.Infinite) halts the
        /// timer and the status box falls back to its default text.
        /// </summary>
        private void DomainListBox_SelectedIndicesChanged(object sender, EventArgs e)
        {
            totalTaskCount = noIPDomainListBox.SelectedItems.Length + cloudFlareDomainListBox.SelectedItems.Length;
            if (totalTaskCount > 0)
            {
                if (DDNSUpdateTimer is null)
                    DDNSUpdateTimer = new Timer(DDNSUpdateTimer_Tick, null, 1000, 1000);
                else if (DDNSUpdateCooldown == -1)
                    DDNSUpdateTimer.Change(1000, 1000);
                UpdateDDNSStatus(5);
            }
            else
            {
                DDNSUpdateTimer?.Change(-1, 1000);
                UpdateDDNSStatus(-1);
            }
        }

        /// <summary>
        /// Stores the cooldown shared with DDNSUpdateTimer_Tick and renders it into ddnsStatusBox;
        /// a negative value shows only the default text. The text is built in a 2048-character
        /// stack buffer, and the builder is disposed in finally.
        /// </summary>
        private unsafe void UpdateDDNSStatus(int cooldown)
        {
            DDNSUpdateCooldown = cooldown;
            if (cooldown < 0)
            {
                ddnsStatusBox.Text = _localizationProvider["main_window.ddns_status_box.default"];
                return;
            }
            string[] strings = localizedStrings;
            StringBuilderTiny builderTiny = default;
            try
            {
                char* buffer = stackalloc char[2048];
                builderTiny.SetStartPointer(buffer, 2048);
                // Zero is the value held during an update round, and it is shown as strings[23]
                // instead of a time.
                if (cooldown == 0)
                {
                    builderTiny.Append(strings[23]);
                }
                else
                {
                    string timeString;
                    // Seconds are split into minutes and seconds. For example, 300 gives 5 and 0
                    // (strings[2]), 75 gives 1 and 15 (strings[1]), and 42 gives 0 and 42
                    // (strings[3]).
                    int minute = Math.DivRem(cooldown, 60, out int second);
                    if (minute == 0)
                        timeString = string.Format(strings[3], second.ToString());
                    else if (second == 0)
                        timeString = string.Format(strings[2], minute.ToString());
                    else
                        timeString = string.Format(strings[1], minute.ToString(), second.ToString());
                    int lastSuccessUpdateCount = this.lastSuccessUpdateCount, lastFailureUpdateCount = this.lastFailureUpdateCount;

                    // Counts of -1 mean no round has been counted yet, so only the time is shown;
                    // after a round, both counts are shown beside it.
                    if (lastSuccessUpdateCount > -1 && lastFailureUpdateCount > -1)
                        builderTiny.AppendFormat(strings[22], timeString, lastSuccessUpdateCount.ToString(), lastFailureUpdateCount.ToString());
                    else
                        builderTiny.AppendFormat(strings[21], timeString);
                }
                // A second line always gives the number of selected hosts.
                builderTiny.Append('\n');
                builderTiny.AppendFormat(strings[24], totalTaskCount);
                ddnsStatusBox.Text = builderTiny.ToString();
            }
            finally
            {
                builderTiny.Dispose();
            }
        }

        /// <summary>
        /// Runs one DDNS round for all selected hosts. With no selected hosts it instead resets
        /// both counts to -1, stops the timer and shows the default status. Being async void, it is
        /// started from the timer tick without being awaited.
        /// </summary>
        private async void UpdateDDNSRecords()
        {
            int totalTaskCount = this.totalTaskCount;
            if (totalTaskCount <= 0)
            {
                this.lastSuccessUpdateCount = this.lastFailureUpdateCount = -1;
                DDNSUpdateTimer!.Change(-1, 1000);
                UpdateDDNSStatus(-1);
                return;
            }
            // The clients and the external address are read once, so every request in this round
            // uses the same values even if a sign-out or address refresh happens meanwhile.
            NoIPClient? noIPClient = this.noIPClient;
            CloudflareClient? cloudflareClient = this.cloudflareClient;
            IPAddress? externalIPAddress = _externalIPAddress;

            using PooledList<Task<bool>> taskList = new PooledList<Task<bool>>();
            ArrayPool<string> pool = ArrayPool<string>.Shared;
            // One rented array serves both lists. Rent may hand out a longer array, but only the
            // first count entries are read.
            string[] buffer = pool.Rent(noIPDomainListBox.Items.Count);
            try
            {
                noIPDomainListBox.CopySelectedItemsToBuffer(buffer, 0, out int count);
                for (int i = 0 ; i < count ; i++)
                {
                    // Each request is wrapped so that a fault or cancellation yields false instead
                    // of failing the whole round.
                    taskList.Add(CatchExceptionAndReturnResult(noIPClient!.SyncAddressAsync(buffer[i], externalIPAddress)));
                }
                int cloudFlareCount = cloudFlareDomainListBox.Items.Count;
                // The buffer is replaced with a larger one only when the Cloudflare list holds
                // more items than it fits, and the old array goes back to the pool first.
                if (buffer.Length < cloudFlareCount)
                {
                    pool.Return(buffer);
                    buffer = pool.Rent(cloudFlareCount);
                }
                cloudFlareDomainListBox.CopySelectedItemsToBuffer(buffer, 0, out count);
                for (int i = 0 ; i < count ; i++)
                {
                    string host = buffer[i];
                    // A listed entry without ids (the "." entry) is not updated and counts as a
                    // failure.
                    if (!cloudflareHostDict.TryGetValue(host, out var ids))
                        continue;
                    (string id, string zoneId) = ids;
                    taskList.Add(CatchExceptionAndReturnResult(cloudflareClient!.UpdateRecordAsync(zoneId, id, host, externalIPAddress)));
                }
                int successCount = 0;
                // Task.WhenAll does not fault here, because every task in the list is wrapped.
                foreach (bool result in await Task.WhenAll(taskList))
                    if (result)
                        successCount++;
                this.lastSuccessUpdateCount = successCount;
                // Failures are measured against the selected count, so skipped entries count as
                // failed. With 3 selected hosts, one of them ".", and 2 successful requests, the
                // result is 2 successes and 1 failure.
                this.lastFailureUpdateCount = Math.Max(totalTaskCount - successCount, 0);
                // A cooldown of 300 restarts the countdown, so the next round comes about five
                // minutes after this one ends.
                UpdateDDNSStatus(300);
            }
            finally
            {
                // The finally runs only after the awaited requests finish, so the array stays
                // rented for the whole round.
                pool.Return(buffer);
            }
        }

        /// <summary>
        /// Wraps a task so that a faulted or canceled task yields default(T) instead of an
        /// exception, which for bool results is false. The continuation does not rethrow the
        /// original exception.
        /// </summary>
        private static Task<T> CatchExceptionAndReturnResult<T>(Task<T> task)
        {
            return task.ContinueWith(delegate (Task<T> finishedTask)
            {
                // Result is read only when the task ran to completion, so it does not block or
                // throw here.
                if (finishedTask.Status == TaskStatus.RanToCompletion)
                    return finishedTask.Result;
                return default(T)!;
            });
        }

        /// <summary>
        /// Runs on a thread-pool thread once a second. A cooldown of 0 or less means the timer is
        /// stopped or a round is running, so nothing counts down. Off the first page the status
        /// checking timer stops itself, so this tick takes over the external address check, which
        /// ExternalAddressCheck throttles to every 30 minutes. Example: a cooldown of 1 becomes 0,
        /// the status shows strings[23], and UpdateDDNSRecords starts.
        /// </summary>
        private void DDNSUpdateTimer_Tick(object state)
        {
            int ddnsUpdateCooldown = DDNSUpdateCooldown;
            if (ddnsUpdateCooldown <= 0)
                return;
            ddnsUpdateCooldown--;
            if (CurrentPage != 0)
                ExternalAddressCheck(false);
            UpdateDDNSStatus(ddnsUpdateCooldown);
            if (ddnsUpdateCooldown == 0)
                UpdateDDNSRecords();
        }

        /// <summary>
        /// Null is ignored; bringToFront puts the server at index 0, otherwise it is appended. The
        /// two methods below follow the same rule for modpack servers and scheduled tasks.
        /// </summary>
        private void AddServer(Server? server, bool bringToFront)
        {
            if (server is null)
                return;
            ServerList.ServerCollection serverList = this.serverList.Servers;
            if (bringToFront)
                serverList.Insert(0, server);
            else
                serverList.Add(server);
        }

        private void AddModpackServer(ModpackServer? server, bool bringToFront)
        {
            if (server is null)
                return;
            ServerList.ServerCollection serverList = modpackServerList.Servers;
            if (bringToFront)
                serverList.Insert(0, server);
            else
                serverList.Add(server);
        }

        private void AddScheduledTask(Windows.Scheduling.Tasks.ScheduledTask? task, bool bringToFront)
        {
            if (task is null)
                return;
            ScheduledTaskList.ScheduledTaskCollection tasks = scheduledTaskList.Tasks;
            if (bringToFront)
                tasks.Insert(0, task);
            else
                tasks.Add(task);
        }

        /// <summary>
        /// Enumerates lazily: normal servers first, then modpack servers, reading both collections
        /// only as the caller iterates.
        /// </summary>
        internal IEnumerable<Server> GetServers()
        {
            foreach (Server server in serverList.Servers)
                yield return server;
            foreach (Server server in modpackServerList.Servers)
                yield return server;
        }

        /// <summary>
        /// Through the null-conditional access, this returns null while the list control is not yet
        /// assigned.
        /// </summary>
        [SuppressMessage("Design", "CA1024")]
        internal ServerList.ServerCollection? GetNormalServers()
            => serverList?.Servers;

        [SuppressMessage("Design", "CA1024")]
        internal ServerList.ServerCollection? GetModpackServers()
            => modpackServerList?.Servers;

        /// <summary>
        /// Forwards the system notification to the parameterless overload, which can also be called
        /// directly.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            NetworkChange_NetworkAvailabilityChanged();
        }

        /// <summary>
        /// Rebuilds the filtered interface list and picks the current interface. It prefers the one
        /// already selected, then the id saved under "network-id", and finally the first interface
        /// after sorting, or null when none is left. The field and the sorted local are the same
        /// array, so the stored list is sorted too. The network box is then redrawn without an
        /// external address check.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged()
        {
            NetworkInterface[] interfaces =
                Array.FindAll(NetworkInterface.GetAllNetworkInterfaces(), NetworkHelper.NetworkInterfaceFilter);
            _networkInterfaces = interfaces;
            Array.Sort(interfaces, NetworkHelper.GetEthernetNetworkInterfaceComparer());
            string? adapterId = _currentInterface?.Id;
            if (adapterId is null)
            {
                adapterId = AppSetting.Current["network-id"]?.ToString();
            }

            if (adapterId is null)
            {
                _currentInterface = interfaces.Length > 0 ? interfaces[0] : null;
                UpdateNetworkInformation(false);
                return;
            }
            {
                NetworkInterface? result = null;
                for (int i = 0, length = interfaces.Length; i < length; i++)
                {
                    NetworkInterface? networkInterface = interfaces[i];
                    if (networkInterface.Id != adapterId)
                        continue;
                    result = networkInterface;
                    break;
                }
                // A remembered id that no longer matches any interface falls back to the first
                // one.
                _currentInterface = result ?? (interfaces.Length > 0 ? interfaces[0] : null);
            }
            UpdateNetworkInformation(false);
        }

        /// <summary>
        /// The base handler runs first. Releasing over the about button opens the about box modally
        /// and ends handling. A right-button release inside the network box on the first page opens
        /// the network menu.
        /// </summary>
        protected override void OnMouseUpForElements(in MouseInteractEventArgs args)
        {
            base.OnMouseUpForElements(args);
            ILocalizationProvider localizationProvider = _localizationProvider;
            PointF p = args.Location;
            if (aboutButtonRect.Contains(p))
            {
                new AboutBox(this, localizationProvider).ShowDialog();
                return;
            }
            if (CurrentPage == 0 && networkBox.Bounds.Contains(p) && args.Button == MouseButtons.Right)
                OpenNetworkContextMenu(p);
        }

        /// <summary>
        /// Builds the network context menu in a 16-slot pooled array; at most six items are added.
        /// The Insert sets the item order: with an external address and IPv6 it is external, IPv4,
        /// IPv6, while with an external address but no IPv6 the single address item lands before
        /// the external one. The gateway copy, address update and, with more than one interface,
        /// interface choice follow.
        /// </summary>
        [SuppressMessage("Design", "CA1031")]
        private void OpenNetworkContextMenu(PointF point)
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            IPAddress? externalIpAddress = _externalIPAddress;
            // When the interface's addresses cannot be read, all three are treated as missing and
            // their copy items are left out.
            if (!NetworkHelper.TryGetAddressString(_currentInterface, out string? ipAddress, out string? ipV6Address, out string? gatewayAddress))
            {
                ipAddress = null;
                ipV6Address = null;
                gatewayAddress = null;
            }
            var pool = ArrayPool<ContextMenuItem>.Shared;
            FixedArrayList<ContextMenuItem> dropDownMenu = new FixedArrayList<ContextMenuItem>(pool.Rent(16), 0);
            if (externalIpAddress is not null)
            {
                string externalIpV4AddressString = externalIpAddress.ToString();
                ContextMenuItem item = new ContextMenuItem(localizationProvider["main_window.network_box.context_menu.copy_physical_address"]);
                item.Click += delegate { Clipboard.SetText(externalIpV4AddressString); };
                dropDownMenu.Add(item);
            }
            if (ipAddress is not null)
            {
                string ipText;
                if (ipV6Address is null)
                {
                    ipText = "main_window.network_box.context_menu.copy_ip";
                }
                else
                {
                    ipText = "main_window.network_box.context_menu.copy_ipv4";
                    ContextMenuItem item = new ContextMenuItem(localizationProvider["main_window.network_box.context_menu.copy_ipv6"]);
                    item.Click += delegate { Clipboard.SetText(ipV6Address); };
                    dropDownMenu.Add(item);
                }
                {
                    ContextMenuItem item = new ContextMenuItem(localizationProvider[ipText]);
                    item.Click += delegate { Clipboard.SetText(ipAddress); };
                    // Count - 1, clamped at 0, puts this item before the last one added so far.
                    dropDownMenu.Insert(Math.Max(dropDownMenu.Count - 1, 0), item);
                }
            }
            if (gatewayAddress is not null)
            {
                ContextMenuItem item = new ContextMenuItem(localizationProvider["main_window.network_box.context_menu.copy_gateway"]);
                item.Click += delegate { Clipboard.SetText(gatewayAddress); };
                dropDownMenu.Add(item);
            }
            {
                ContextMenuItem item = new ContextMenuItem(localizationProvider["main_window.network_box.context_menu.update_physical_address"]);
                item.Click += UpdateIPInformation_Click;
                dropDownMenu.Add(item);
            }
            {
                NetworkInterface[]? networkInterfaces = _networkInterfaces;
                if (networkInterfaces?.Length > 1)
                {
                    ContextMenuItem item = new ContextMenuItem(localizationProvider["main_window.network_box.context_menu.choose_network_interface"]);
                    item.Click += ChooseNetworkInterface_Click;
                    dropDownMenu.Add(item);
                }
            }
            // ToArray copies the items out, so the rented array can go back to the pool, cleared,
            // right after the menu opens.
            this.OpenContextMenu(dropDownMenu.ToArray(), new Point((int)Math.Floor(point.X), (int)Math.Floor(point.Y)));
            pool.Return(dropDownMenu.AsArray(), true);
        }

        /// <summary>
        /// On page 4, a press inside a setting menu button switches CurrentSettingPage to that
        /// button's index and skips the base handling; otherwise the base handler runs.
        /// </summary>
        [SuppressMessage("Design", "CA1031")]
        protected override void OnMouseDownForElements(in MouseInteractEventArgs args)
        {
            PointF point = args.Location;
            if (CurrentPage is 4)
            {
                RectF[]? settingMenuButtonRects = this.settingMenuButtonRects;
                for (int i = 0, length = settingMenuButtonRects.Length; i < length; i++)
                {
                    if (!settingMenuButtonRects[i].Contains(point))
                        continue;
                    CurrentSettingPage = (SettingPage)i;
                    return;
                }
            }
            base.OnMouseDownForElements(in args);
        }

        /// <summary>
        /// Slot 5 of the menu bar status tracks hover over the about button, and its changed flag
        /// is set only when the hover state flips. The base call sits on the left of || so it
        /// always runs, and the result is true whenever the pointer is on the about button.
        /// </summary>
        protected override bool MousePositionChangedForMenuBar(in PointF point, bool requireUpdate)
        {
            bool aboutButton = aboutButtonRect.Contains(point);
            if (MenuBarButtonStatus[5] != aboutButton)
            {
                MenuBarButtonStatus[5] = aboutButton;
                MenuBarButtonChangedStatus[5] = true;
                requireUpdate = true;
            }
            return base.MousePositionChangedForMenuBar(point, requireUpdate) || aboutButton;
        }

        /// <summary>
        /// Builds a bit vector with at most one bit set, for the first setting tab under the
        /// pointer. When it differs from the last one, the XOR marks both the tab left and the tab
        /// entered as changed, and Update repaints; moving from tab 1 to tab 2, for example, sets
        /// bits 1 and 2. The changed bits are ORed in, so flags not yet consumed are kept.
        /// </summary>
        protected override void OnMouseMoveForElements(in MouseInteractEventArgs args)
        {
            PointF point = args.Location;
            BitVector64 newVal = default, status = SettingTabButtonStatus;
            RectF[] settingMenuButtonRects = this.settingMenuButtonRects;
            for (int i = 0, length = settingMenuButtonRects.Length; i < length; i++)
            {
                if (!settingMenuButtonRects[i].Contains(point))
                    continue;
                newVal[i] = true;
                break;
            }
            if (newVal != status)
            {
                SettingTabButtonChangedStatus |= newVal ^ status;
                SettingTabButtonStatus = newVal;
                this.Update();
            }
            base.OnMouseMoveForElements(in args);
        }

        /// <summary>
        /// Refreshes the external address if due, then renders CPU and memory figures into
        /// systemBox. Off the first page the timer stops itself and stays stopped until it is
        /// changed again.
        /// </summary>
        private unsafe void StatusCheckingTimer_Tick()
        {
            ExternalAddressCheck(false);
            if (CurrentPage != 0)
            {
                StatusCheckingTimer!.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }
            string[] strings = localizedStrings;
            StringBuilderTiny builderTiny = default;
            try
            {
                char* buffer = stackalloc char[2048];
                builderTiny.SetStartPointer(buffer, 2048);
                builderTiny.AppendFormat(strings[4], ProcessUtils.GetPercentProcessorTime());
                PerformanceInformation performanceInformation = default;
                // A failed call leaves all figures zero. The page size is then zero, unit stays 0,
                // and the text ends with strings[8].
                if (!PsApi.GetPerformanceInfo(&performanceInformation, (uint)sizeof(PerformanceInformation)))
                    performanceInformation = default;
                ulong pageSize = performanceInformation.PageSize,
                    commitLimit = performanceInformation.CommitLimit,
                    physicalTotal = performanceInformation.PhysicalTotal,
                    physicalAvailable = performanceInformation.PhysicalAvailable;
                // Figures are in pages. Example: a commit limit of 6000, physical total 4000,
                // physical available 1000 and commit total 3500 give commitAvailable 2000 and
                // commitUsage 500. Since 2000 ≥ 500, commitUsage becomes 1500.
                ulong commitAvailable = commitLimit - physicalTotal;
                ulong commitUsage = performanceInformation.CommitTotal - (physicalTotal - physicalAvailable);
                if (commitAvailable > 0ul && commitAvailable >= commitUsage)
                    commitUsage = commitAvailable - commitUsage;
                // This keeps commitAvailable from being below commitUsage when both are printed.
                if (commitAvailable < commitUsage)
                    commitAvailable = commitUsage;
                int unit;
                // Reduces the page size to a multiplier for 1024^unit bytes. The sizes 2048, 4096
                // and 8192 become 2, 4 and 8 with unit 1. Other sizes are shifted right by 10
                // while at least 1024, so 65536 gives 64 with unit 1 and 512 stays 512 with unit
                // 0.
                switch (pageSize)
                {
                    case 2ul * 1024ul:
                        unit = 1;
                        pageSize = 2ul;
                        break;
                    case 4096ul:
                        unit = 1;
                        pageSize = 4ul;
                        break;
                    case 8192ul:
                        unit = 1;
                        pageSize = 8ul;
                        break;
                    default:
                        for (unit = 0; pageSize >= 1024ul; pageSize >>= 10)
                            unit++;
                        break;
                }
                // Page counts times the reduced page size give amounts in units of 1024^unit
                // bytes, which GetMemoryCount receives together with the unit.
                physicalTotal *= pageSize;
                physicalAvailable *= pageSize;
                commitAvailable *= pageSize;
                commitUsage *= pageSize;
                builderTiny.Append('\n');
                builderTiny.AppendFormat(strings[5],
                    MemoryCalculationUtils.GetMemoryCount(physicalTotal, unit),
                    MemoryCalculationUtils.GetMemoryCount(physicalAvailable, unit));
                builderTiny.Append('\n');
                // There are three outcomes: both commit figures, only the usage when the available
                // part is zero, or the fixed strings[8] when both are zero.
                if (commitAvailable > 0ul)
                {
                    builderTiny.AppendFormat(strings[6],
                        MemoryCalculationUtils.GetMemoryCount(commitAvailable, unit),
                        MemoryCalculationUtils.GetMemoryCount(commitUsage, unit));
                }
                else if (commitUsage > 0ul)
                {
                    builderTiny.AppendFormat(strings[7], MemoryCalculationUtils.GetMemoryCount(commitUsage, unit));
                }
                else
                {
                    builderTiny.Append(strings[8]);
                }
                systemBox.Text = builderTiny.ToString();
            }
            finally
            {
                builderTiny.Dispose();
            }
        }

        /// <summary>
        /// Unless forced, does nothing before refreshRequestTime. With interfaces, the box first
        /// shows the checking text, then the external address is fetched synchronously and the box
        /// is redrawn; without interfaces the address is cleared. Either way, the next check is due
        /// 30 minutes after the time taken at entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ExternalAddressCheck(bool force)
        {
            DateTime now = DateTime.Now;
            if (!force && refreshRequestTime > now)
                return;
            NetworkInterface[]? networkInterfaces = _networkInterfaces;
            if (networkInterfaces is not null && networkInterfaces.Length > 0)
            {
                UpdateNetworkInformation(true);
                _externalIPAddress = NetworkHelper.UpdateExternalAddress();
                refreshRequestTime = now + TimeSpan.FromMinutes(30d);
                UpdateNetworkInformation(false);
            }
            else
            {
                _externalIPAddress = null;
                UpdateNetworkInformation(false);
                refreshRequestTime = now + TimeSpan.FromMinutes(30d);
            }
        }

        /// <summary>
        /// Renders networkBox, showing only strings[10] when there are no interfaces. Otherwise it
        /// writes a header and an external address line (checking, missing, or the address). For
        /// the current interface it adds the description, then address lines prefixed with
        /// strings[0]: IPv4 and IPv6 on separate lines when both exist, one line for a single
        /// address, strings[19] when there is none, and the gateway when known. If the addresses
        /// cannot be read, only the description is shown; without a current interface, strings[15]
        /// follows the header.
        /// </summary>
        public unsafe void UpdateNetworkInformation(bool checkingExternalIPAddress = false)
        {
            string[] strings = localizedStrings;
            NetworkInterface[]? networkInterfaces = _networkInterfaces;
            if (networkInterfaces is null || networkInterfaces.Length == 0)
            {
                this.networkBox.Text = strings[10];
                return;
            }
            StringBuilderTiny builderTiny = default;
            try
            {
                char* buffer = stackalloc char[2048];
                builderTiny.SetStartPointer(buffer, 2048);
                builderTiny.Append(strings[9]);
                builderTiny.Append('\n');
                if (checkingExternalIPAddress)
                {
                    builderTiny.Append(strings[13]);
                }
                else if (_externalIPAddress is null)
                {
                    builderTiny.Append(strings[12]);
                }
                else
                {
                    builderTiny.AppendFormat(strings[11], _externalIPAddress);
                }
                NetworkInterface? networkInterface = _currentInterface;
                if (networkInterface is not null)
                {
                    string prefix = strings[0];
                    builderTiny.Append('\n');
                    builderTiny.AppendFormat(strings[14], networkInterface.Description);
                    if (NetworkHelper.TryGetAddressString(networkInterface, out string? ipAddress, out string? ip6Address, out string? gatewayAddress))
                    {
                        builderTiny.Append('\n');
                        builderTiny.Append(prefix);
                        if (ipAddress is not null)
                        {
                            if (ip6Address is not null)
                            {
                                builderTiny.AppendFormat(strings[16], ipAddress);
                                builderTiny.Append('\n');
                                builderTiny.Append(prefix);
                                builderTiny.AppendFormat(strings[17], ip6Address);
                            }
                            else
                            {
                                builderTiny.AppendFormat(strings[18], ipAddress);
                            }
                        }
                        else
                        {
                            builderTiny.Append(strings[19]);
                        }
                        if (gatewayAddress is not null)
                        {
                            builderTiny.Append('\n');
                            builderTiny.Append(prefix);
                            builderTiny.AppendFormat(strings[20], gatewayAddress);
                        }
                    }
                }
                else
                {
                    builderTiny.Append('\n');
                    builderTiny.Append(strings[15]);
                }
                this.networkBox.Text = builderTiny.ToString();
            }
            finally
            {
                builderTiny.Dispose();
            }
        }

        /// <summary>
        /// Shows the combo box's dropdown list as the window's overlay element.
        /// </summary>
        private void ComboBox_RequestDropdownListOpening(object sender, DropdownListEventArgs e)
        {
            ChangeOverlayElement<ComboBoxDropdownList>(e.DropdownList);
        }

        /// <summary>
        /// Closes straight away when no console is registered. Otherwise the job object is asked
        /// for its process list, and only NumberOfAssignedProcesses is read; with no job handle,
        /// nothing counts as running. If processes remain, answering No cancels the close. The
        /// handler detaches itself before RealClosing, so a later FormClosing on this window skips
        /// the check.
        /// </summary>
        [SuppressMessage("Design", "CA1031")]
        private unsafe void MainWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (consoleDict is null || consoleDict.IsEmpty)
            {
                FormClosing -= MainWindow_FormClosing;
                RealClosing();
                return;
            }
            bool jobActive;
            IntPtr jobHandle = StaticResources.jobHandle;
            if (jobHandle != IntPtr.Zero)
            {
                JobObjectBasicProcessIDList64 idList;
                Kernel32.QueryInformationJobObject(jobHandle, JobObjectInfoClass.BasicProcessIdList, &idList, sizeof(JobObjectBasicProcessIDList64), null);
                jobActive = idList.NumberOfAssignedProcesses > 0;
            }
            else
            {
                jobActive = false;
            }
            if (jobActive && User32.MessageBox(this.Handle, _localizationProvider["message.server_still_running"], "LorriVo", MessageBoxFlags.YesNo | MessageBoxFlags.IconQuestion) == DialogCommandId.No)
            {
                e.Cancel = true;
                return;
            }
            FormClosing -= MainWindow_FormClosing;
            RealClosing();
        }
    }
}
