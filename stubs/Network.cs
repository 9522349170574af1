// Stands in for the maker's QuabeNix library: its Wake-on-LAN.
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace QuabeNix.Net
{
    public static class Network
    {
        // The plain broadcast's address and the port of every packet: the environment's
        // variable, else the program's appSettings, else Wake-on-LAN's own
        private static string Setting(string name, string fallback)
            => Environment.GetEnvironmentVariable(name) ?? ConfigurationManager.AppSettings[name] ?? fallback;

        /// <summary>
        /// Sends the magic packet of <paramref name="macAddress"/> as a plain broadcast
        /// </summary>
        public static void Wake(string macAddress)
            => Wake(macAddress, IPAddress.Parse(Setting("WakeOnLanBroadcastAddress", "255.255.255.255")));

        public static void Wake(string macAddress, IPAddress address)
        {
            var packet = MagicPacket(macAddress);
            using (var client = new UdpClient { EnableBroadcast = true })
            {
                client.Send(packet, packet.Length, new IPEndPoint(address, int.Parse(Setting("WakeOnLanPort", "9"))));
            }
        }

        /// <summary>
        /// Sends the magic packet to the broadcast address of <paramref name="subnet"/>
        /// </summary>
        public static void Wake(string macAddress, string ipAddress, string subnet)
        {
            var ip = IPAddress.Parse(ipAddress).GetAddressBytes();
            var mask = IPAddress.Parse(subnet).GetAddressBytes();
            if (ip.Length != mask.Length)
            {
                throw new FormatException($"The subnet {subnet} does not fit {ipAddress}");
            }

            Wake(macAddress, new IPAddress(ip.Select((value, index) => (byte)(value | ~mask[index])).ToArray()));
        }

        // Six bytes 0xFF, then the six bytes of the MAC address sixteen times
        private static byte[] MagicPacket(string macAddress)
        {
            var hex = Regex.Replace(macAddress.AsString(), "[-:. ]", string.Empty);
            if (!Regex.IsMatch(hex, "^[0-9A-Fa-f]{12}$"))
            {
                throw new FormatException($"'{macAddress}' is not a MAC address");
            }

            var mac = Enumerable.Range(0, 6).Select(index => Convert.ToByte(hex.Substring(index * 2, 2), 16)).ToArray();
            return Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(item => item)).ToArray();
        }
    }
}
