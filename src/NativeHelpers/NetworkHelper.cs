using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

using LorriVo.Core;

namespace LorriVo.Windows.NativeHelpers
{
    /// <summary>The network interfaces the status page lists, their addresses, and this machine's
    /// address as the internet sees it.</summary>
    internal static class NetworkHelper
    {
        /// <summary>Answers a GET with the caller's public IPv4 address as plain text.</summary>
        public static string ExternalAddressCheckUrl = "https://api.ipify.org";

        /// <summary>Interfaces that are up and lead somewhere: not loopback or tunnels.</summary>
        public static bool NetworkInterfaceFilter(NetworkInterface networkInterface)
            => networkInterface.OperationalStatus == OperationalStatus.Up &&
            networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
            networkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel;

        /// <summary>Wired interfaces first, then wireless ones, then the rest, each group by name.</summary>
        public static IComparer<NetworkInterface> GetEthernetNetworkInterfaceComparer()
            => Comparer<NetworkInterface>.Create((x, y) =>
            {
                int rank = GetRank(x).CompareTo(GetRank(y));
                return rank != 0 ? rank : string.CompareOrdinal(x.Name, y.Name);
            });

        private static int GetRank(NetworkInterface networkInterface) => networkInterface.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx => 0,
            NetworkInterfaceType.Wireless80211 => 1,
            _ => 2,
        };

        /// <summary>The interface's first IPv4 address, first IPv6 address that is not link-local,
        /// and first gateway, each null when it has none; false for no interface.</summary>
        public static bool TryGetAddressString(NetworkInterface? networkInterface, out string? ipAddress, out string? ipV6Address, out string? gatewayAddress)
        {
            ipAddress = ipV6Address = gatewayAddress = null;
            if (networkInterface is null)
                return false;
            IPInterfaceProperties properties;
            try
            {
                properties = networkInterface.GetIPProperties();
            }
            catch (NetworkInformationException)
            {
                return false;
            }
            IPAddress[] addresses = properties.UnicastAddresses.Select(address => address.Address).ToArray();
            ipAddress = addresses.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)?.ToString();
            ipV6Address = addresses.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetworkV6 && !address.IsIPv6LinkLocal)?.ToString();
            gatewayAddress = properties.GatewayAddresses.FirstOrDefault()?.Address.ToString();
            return true;
        }

        /// <summary>Asks <see cref="ExternalAddressCheckUrl"/> for this machine's public address;
        /// null when it cannot be had.</summary>
        public static IPAddress? UpdateExternalAddress()
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using HttpResponseMessage response = WTCore.HttpClient.GetAsync(ExternalAddressCheckUrl, timeout.Token).Result;
                string text = response.Content.ReadAsStringAsync().Result.Trim();
                return IPAddress.TryParse(text, out IPAddress? address) ? address : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
