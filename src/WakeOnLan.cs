/*
 * Reads an XML file that lists computers, sends Wake on LAN packets to each listed MAC address,
 * and writes a summary to the application event log. Run picks the file, reads the Log, Host and
 * Computer elements, calls SendWake for each computer and records its addresses in a map. The
 * summary is written in a finally block, so it is still attempted if loading or parsing throws. It
 * then lists the computers handled before the failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using QuabeNix.Diagnostics;
using QuabeNix.Net;
using QuabeNix.ZALVOTOInventory.Diagnostics;

namespace QuabeNix.ZALVOTOInventory {

    /// <summary>
    /// Exposes the ability to wake a computer via a Wake on LAN module
    /// </summary>
    internal class WakeOnLan {
        /// <summary>
        /// Stays false until the Log element is read, so a failure while loading the file means no
        /// summary is written.
        /// </summary>
        private bool _isLogEnabled;

        /// <summary>
        /// Runs the specified <paramref name="args"/>
        /// </summary>
        /// <param name="args"> [1] optional path to the addresses.xml file </param>
        public void Run(string[] args) {
            var hostName = string.Empty;
            var logMap = new Dictionary<string, Tuple<List<string>, List<Tuple<string, string>>>>();
            try {
                string addressesLocation = Path.Combine(AppInfo.Executing.AssemblyDirectory, "addresses.xml");
                // The path in args[1] is used only when at least two arguments are given and that
                // file exists; otherwise the default beside the assembly is kept without any
                // notice.
                if (args.Length >= 2 && FileSystem.SafeFileExists(args[1])) {
                    addressesLocation = args[1];
                }
                XDocument xml = XDocument.Load(addressesLocation);
                if (xml.Root != null) {
                    // When there is no Log element, the ?? makes logging enabled.
                    _isLogEnabled = xml.Root.Elements("Log")
                                       .FirstOrDefault()
                                       ?.GetAttributeValue("IsEnabled")
                                        .Reflect()
                                        .AsBool(true) ?? true;

                    hostName = xml.Root.Elements("Host")
                                  .FirstOrDefault()
                                  ?.GetAttributeValue("Name");

                    var computers = xml.Root.Elements("Computer")
                                       .ToList();
                    foreach (XElement computer in computers) {
                        string computerName = computer.GetAttributeValue("Name");
                        List<string> macAddresses = computer.Elements("MACAddress")
                                                            .Select(item => item.GetAttributeValue("Address"))
                                                            .AsList();
                        List<Tuple<string, string>> ips = computer.Elements("IPAddress")
                                                                  .Select(item => new Tuple<string, string>(item.GetAttributeValue("Address"), item.GetAttributeValue("Subnet")))
                                                                  .ToList();

                        SendWake(macAddresses, ips);

                        // Assignment by key means a repeated computer name replaces the earlier
                        // entry, so the log shows only the last one, although every entry was
                        // woken.
                        logMap[computerName] = new Tuple<List<string>, List<Tuple<string, string>>>(macAddresses, ips);
                    }
                }
            }
            finally {
                if (_isLogEnabled) {
                    string dashedLine = new string('-', 80);
                    var logLines = new List<string>();

                    // First line with host info
                    logLines.Add($"ZALVOTOInventory Host: '{hostName}'");

                    // Create from each key value in the logMap a new line with the key
                    // then all the mac addresses on one line, and finally all the ip and subnet combos
                    logMap.ForEach(item => {
                        logLines.Add(dashedLine);
                        logLines.Add(item.Key);
                        logLines.Add("Mac Addresses:");
                        logLines.AddRange(item.Value.Item1);
                        logLines.Add("Ip and subnets:");
                        logLines.AddRange(item.Value.Item2.Select(ipAndSubnet => $"{ipAndSubnet.Item1} - {ipAndSubnet.Item2}"));
                    });

                    // All lines go into one event log entry, separated by newlines.
                    WriteLog(string.Join(Environment.NewLine, logLines), EventLogEntryType.Information);
                }
            }
        }

        /// <summary>
        /// For each MAC it sends a plain wake, then a wake to each non-empty IP, then a third wake
        /// with IP and subnet when a subnet is given. For example, one MAC with two IPs, only one
        /// of which has a subnet, makes up to four sends. Each failure is logged and the loop goes
        /// on.
        /// </summary>
        private void SendWake([NotNull] IEnumerable<string> macAddresses, [NotNull] List<Tuple<string, string>> ips) {
            foreach (var macAddress in macAddresses) {
                try {
                    // Always send one without an IP Address
                    // incase there is a network stack issue that causes the 
                    // larger packet to be undeliverable
                    Network.Wake(macAddress);
                }
                catch (Exception e) {
                    WriteLog(e.Message, EventLogEntryType.Error);
                }

                // Entries with an empty address are skipped entirely, even when they carry a
                // subnet.
                foreach (var item in ips.Where(item => item.Item1.IsNotEmpty())) {
                    string ip = item.Item1;
                    try {
                        // An unparseable address throws here and is caught below, which also skips
                        // the subnet wake for that entry.
                        Network.Wake(macAddress, IPAddress.Parse(ip));
                        if (item.Item2.IsNotEmpty()) {
                            try {
                                Network.Wake(macAddress, ip, item.Item2);
                            }
                            catch (Exception e) {
                                WriteLog(e.Message, EventLogEntryType.Error);
                            }
                        }
                    }
                    catch (Exception e) {
                        WriteLog(e.Message, EventLogEntryType.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Runs whether or not _isLogEnabled is set, so errors are logged even when the summary is
        /// turned off. The log is opened and disposed on each call.
        /// </summary>
        private void WriteLog(string message, EventLogEntryType type) {
            using (var log = LogManager.OpenApplicationEventLog("ZALVOTORemoteWake")) {
                log.WriteEntry(message, type, (int)InventoryEventIds.WakeOnLan.Distributed);
            }
        }
    }
}
