/*
 * Collects the IPv4 addresses of adapters that are up and not loopback, in adapter order, skipping
 * link-local 169.254.x.x addresses and duplicates. LocalIPv4 returns the first of these, or
 * loopback if there are none.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace ChaosArena
{
    public static class NetInfo
    {
        // All non-loopback IPv4s from every up adapter (lets host instructions
        // show the address your friend's phone will actually reach)
        public static List<string> AllIPv4()
        {
            var list = new List<string>();
            // On any failure the addresses gathered so far are returned, possibly none.
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var props = ni.GetIPProperties();
                    foreach (var ua in props.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string s = ua.Address.ToString();
                        if (s.StartsWith("169.254.")) continue;
                        if (!list.Contains(s)) list.Add(s);
                    }
                }
            }
            catch { }
            return list;
        }
        public static string LocalIPv4()
        {
            var all = AllIPv4();
            // Takes the first address in adapter order, which with several active adapters need
            // not be the one that other devices reach.
            if (all.Count > 0) return all[0];
            return "127.0.0.1";
        }
    }
}
