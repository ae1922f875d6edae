/*
 * Reads the local network identity: the hardware address of the first active non-loopback
 * interface, and the first IPv4 address found for the host name.
 */
namespace Soltetor.Utils {

    using System;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    public class Network {

        public static string GetFirstMacAddress() {

            // The result is the address as hex digits without separators. It is null when no
            // interface is up apart from loopback.
            return NetworkInterface
                        .GetAllNetworkInterfaces()
                        .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(nic => nic.GetPhysicalAddress().ToString())
                        .FirstOrDefault();
        }

        /// <summary>
        /// Lekérdezi a helyi geppen beallitott IP cimeket
        /// </summary>
        public static string GetLocalIPAddress() {
            IPHostEntry host;
            // The name lookup runs before the availability check, so a lookup failure throws even
            // when the method would otherwise return null.
            host = Dns.GetHostEntry(Dns.GetHostName());
            if (NetworkInterface.GetIsNetworkAvailable()) {
                foreach (IPAddress ip in host.AddressList) {
                    if (ip.AddressFamily == AddressFamily.InterNetwork) {
                        return ip.ToString();
                    }
                }
                // The network is available but the host has only non-IPv4 addresses, such as IPv6.
                throw new Exception("No network adapters with an IPv4 address in the system!");
            } else {
                return null;
            }
        }
    }
}
