/*
 * Lists this machine's IPv4 addresses with their netmasks as IPAddr pairs, for checks such as
 * HelperValidator.ISCompatibleIP.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using it.dratefen.vpnbox.api;

namespace it.dratefen.utility
{
    public class HelperNetwork
    {
        /// <summary>
        /// The IPv4 addresses of this machine's interfaces that are up, loopback left out.
        /// </summary>
        public static List<IPAddr> NetworkInterfacesIpList()
        {
            var list = new List<IPAddr>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    // IPv6 addresses and any without an IPv4 mask are dropped, so every entry has
                    // both IP and Netmask set.
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && unicast.IPv4Mask != null)
                        list.Add(new IPAddr { IP = unicast.Address.ToString(), Netmask = unicast.IPv4Mask.ToString() });
                }
            }
            return list;
        }
    }
}
