/*
 * Runs WakeOnLan.Run end to end: the constructor binds three loopback UDP listeners on one shared
 * port, then uses environment variables to point the broadcast address, port and Mono event log at
 * them and at a temp folder. Each test writes or names an addresses file, runs the program, then
 * checks the datagrams queued on each listener and the event log files. Received drains a listener
 * and checks that each datagram is a magic packet. EventLogEntries reads the logged entries back,
 * and Dispose closes the listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    /// <summary>
    /// Runs WakeOnLan as Main does, with the broadcast and the port set to listeners on this machine
    /// and the event log written to a folder
    /// </summary>
    public class WakeOnLanTests : IDisposable
    {
        private readonly string _folder = TestProgram.NewFolder("wake");
        private readonly Dictionary<string, UdpClient> _listeners = new Dictionary<string, UdpClient>();

        public WakeOnLanTests()
        {
            foreach (var address in new[] { "127.0.0.1", "127.0.0.5", "127.0.0.255" })
            {
                // The first listener binds port 0 so the OS picks a free port, and the others
                // reuse that port, so packets sent to the configured port reach whichever of the
                // three addresses they target.
                var port = _listeners.Count == 0 ? 0 : ((IPEndPoint)_listeners["127.0.0.1"].Client.LocalEndPoint).Port;
                _listeners[address] = new UdpClient(new IPEndPoint(IPAddress.Parse(address), port));
            }

            // A plain loopback address stands in as the broadcast target, so every general wake
            // packet lands on the first listener.
            Environment.SetEnvironmentVariable("WakeOnLanBroadcastAddress", "127.0.0.1");
            Environment.SetEnvironmentVariable("WakeOnLanPort", ((IPEndPoint)_listeners["127.0.0.1"].Client.LocalEndPoint).Port.ToString());
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(_folder, "eventlog"));
        }

        public void Dispose()
        {
            _listeners.Values.ToList().ForEach(item => item.Dispose());
        }

        [Fact]
        public void Run_WakesEachComputerAndLogsTheSummary()
        {
            var addresses = Addresses(@"<Log IsEnabled=""true""/><Host Name=""agent-host""/>
                <Computer Name=""BROKEN""><MACAddress Address=""00-11-22""/></Computer>
                <Computer Name=""DESK""><MACAddress Address=""00-11-22-33-44-55""/><MACAddress Address=""66:77:88:99:AA:BB""/></Computer>
                <Computer Name=""LAB""><MACAddress Address=""0A0B0C0D0E0F""/><IPAddress Address=""127.0.0.5"" Subnet=""255.255.255.0""/></Computer>");

            new WakeOnLan().Run(new[] { "wake", addresses });

            Assert.Equal(new[] { "001122334455", "0A0B0C0D0E0F", "66778899AABB" }, Received("127.0.0.1"));
            Assert.Equal(new[] { "0A0B0C0D0E0F" }, Received("127.0.0.5"));
            Assert.Equal(new[] { "0A0B0C0D0E0F" }, Received("127.0.0.255"));
            var entries = EventLogEntries();
            // EntryType 1 is Error and 4 is Information, so this expects one error for the short
            // MAC and one summary.
            Assert.Single(entries, entry => entry.Contains("EntryType: 1") && entry.Contains("00-11-22"));
            var summary = Assert.Single(entries, entry => entry.Contains("EntryType: 4"));
            foreach (var text in new[] { "'agent-host'", "BROKEN", "DESK", "00-11-22-33-44-55", "66:77:88:99:AA:BB", "LAB", "127.0.0.5 - 255.255.255.0" })
            {
                Assert.Contains(text, summary);
            }
        }

        [Fact]
        public void Run_WithTheLogDisabledWritesOnlyTheErrors()
        {
            var addresses = Addresses(@"<Log IsEnabled=""false""/><Computer Name=""BROKEN""><MACAddress Address=""not a mac""/></Computer>");

            new WakeOnLan().Run(new[] { "wake", addresses });

            // With logging disabled, no summary is written and only the error for the bad MAC
            // remains.
            Assert.Contains("EntryType: 1", Assert.Single(EventLogEntries()));
        }

        [Fact]
        public void Run_WithoutTheFileUsesTheAddressesBesideTheProgram()
        {
            new WakeOnLan().Run(new[] { "wake", Path.Combine(_folder, "missing.xml") });

            // These counts come from the addresses file Run reads in place of the missing one.
            Assert.Equal(new[] { "001122334455", "001122334455" }, Received("127.0.0.1"));
            Assert.Equal(new[] { "001122334455" }, Received("127.0.0.255"));
            Assert.Single(EventLogEntries(), entry => entry.Contains("EntryType: 4"));
        }

        private string Addresses(string content)
        {
            var fileName = Path.Combine(_folder, "addresses.xml");
            // Every call overwrites the same file, wrapping the fragment in the Addresses root
            // element.
            File.WriteAllText(fileName, $"<Addresses>{content}</Addresses>");
            return fileName;
        }

        /// <summary>
        /// The MAC address of each magic packet that came to <paramref name="address"/>, sorted
        /// </summary>
        private List<string> Received(string address)
        {
            var result = new List<string>();
            var listener = _listeners[address];
            // Only datagrams already queued are read, so the loop stops on an empty queue instead
            // of blocking in Receive.
            while (listener.Available > 0)
            {
                IPEndPoint sender = null;
                var packet = listener.Receive(ref sender);
                var mac = packet.Skip(6).Take(6).ToArray();
                // A magic packet is six 0xFF bytes followed by the MAC sixteen times, 102 bytes in
                // all.
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(item => item)), packet);
                // BitConverter gives "00-11-22-33-44-55"; dropping the dashes gives
                // "001122334455".
                result.Add(BitConverter.ToString(mac).Replace("-", ""));
            }

            result.Sort();
            return result;
        }

        /// <summary>
        /// Each file in the Application folder holds one entry, including its "EntryType: n" text.
        /// </summary>
        private List<string> EventLogEntries()
            => Directory.GetFiles(Path.Combine(_folder, "eventlog", "Application")).Select(File.ReadAllText).ToList();
    }
}
