/*
 * Checks input: that a string is not blank, and whether an address lies on the network of one of
 * this machine's interfaces.
 */
using System.Net;

namespace it.dratefen.utility
{
    public class HelperValidator
    {
        public static bool IsValidString(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Null when no local interface is on the network of ip, else that local network as
        /// "address/netmask".
        /// </summary>
        public static string ISCompatibleIP(string ip)
        {
            IPAddress address;
            // Null is parsed as "", which fails, so null and unparsable input both give null.
            if (!IPAddress.TryParse(ip ?? "", out address))
                return null;

            foreach (var local in HelperNetwork.NetworkInterfacesIpList())
            {
                byte[] a = address.GetAddressBytes(), l = IPAddress.Parse(local.IP).GetAddressBytes(), m = IPAddress.Parse(local.Netmask).GetAddressBytes();
                // An IPv6 address has 16 bytes against a 4-byte mask and is skipped.
                if (a.Length != m.Length)
                    continue;
                bool same = true;
                for (int i = 0; i < a.Length; i++)
                    same &= (a[i] & m[i]) == (l[i] & m[i]);
                if (same)
                    return string.Format("{0}/{1}", local.IP, local.Netmask);
            }
            return null;
        }
    }
}
