// Stands in for the maker's QuabeNix library's Wmi. WMI is Windows' host service: this answers
// the queries that TargetProcess makes (Win32_Process, win32_perfrawdata_perfproc_process,
// Win32_Processor) from this machine's /proc, with WMI's meaning for each column.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuabeNix.Diagnostics
{
    public static class Wmi
    {
        // WMI counts processor time in 100 ns units; /proc in clock ticks of 1/100 s (USER_HZ)
        private const long UnitsPerClockTick = 100000;

        public static IEnumerable<DataRow> Query(string wql) => QueryTable(wql).Rows.Cast<DataRow>();

        public static DataTable QueryTable(string wql)
        {
            // Only the form SELECT columns FROM class is read here, so a query with a WHERE clause
            // is rejected as invalid and SELECT * fails as an unknown property named "*", although
            // WQL accepts both.
            var match = Regex.Match(wql, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid query: " + wql);
            }

            var table = new DataTable(match.Groups[2].Value);
            var columns = match.Groups[1].Value.Split(',').Select(item => item.Trim()).ToList();
            columns.ForEach(column => table.Columns.Add(column, typeof(object)));
            foreach (var properties in Instances(match.Groups[2].Value, columns))
            {
                var row = table.NewRow();
                foreach (var column in columns)
                {
                    if (!properties.TryGetValue(column, out var value))
                    {
                        throw new ArgumentException("Invalid property: " + column);
                    }

                    row[column] = value;
                }

                table.Rows.Add(row);
            }

            return table;
        }

        private static IEnumerable<Dictionary<string, object>> Instances(string className, List<string> columns)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_process":
                case "win32_perfrawdata_perfproc_process":
                    var timestamp = (ulong)DateTime.UtcNow.ToFileTimeUtc();
                    var countHandles = columns.Contains("HandleCount", StringComparer.OrdinalIgnoreCase);
                    return Directory.GetDirectories("/proc")
                        .Select(Path.GetFileName)
                        .Where(name => name.All(char.IsDigit))
                        .Select(name => Process(int.Parse(name), timestamp, countHandles))
                        .Where(item => item != null)
                        .ToList();

                case "win32_processor":
                    // A row a physical package, each with its logical processors
                    return File.ReadAllText("/proc/cpuinfo")
                        .Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(Fields)
                        .Where(item => item.ContainsKey("processor"))
                        .GroupBy(item => item.GetValueOrDefault("physical id"))
                        .Select(package => Properties("NumberOfLogicalProcessors", package.Count()))
                        .ToList();

                default:
                    throw new ArgumentException("Invalid class: " + className);
            }
        }

        [CanBeNull]
        private static Dictionary<string, object> Process(int pid, ulong timestamp, bool countHandles)
        {
            try
            {
                var directory = "/proc/" + pid;
                var stat = File.ReadAllText(directory + "/stat");
                // The fields after "pid (name)": fields[0] is the stat field 3, the state
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                var status = Fields(File.ReadAllText(directory + "/status"));
                long Kilobytes(string name) => long.Parse(status.GetValueOrDefault(name)?.Split(' ')[0] ?? "0");
                var result = Properties(
                    "ProcessId", pid,
                    "IDProcess", pid,
                    "ParentProcessId", int.Parse(fields[1]),
                    "Name", stat.Substring(stat.IndexOf('(') + 1, stat.LastIndexOf(')') - stat.IndexOf('(') - 1),
                    "PageFaults", long.Parse(fields[7]) + long.Parse(fields[9]),
                    // Higher runs first, as ps's pri
                    "Priority", 39 - int.Parse(fields[15]),
                    "ThreadCount", int.Parse(fields[17]),
                    "WorkingSetSize", Kilobytes("VmRSS") * 1024,
                    // WMI gives the peak in kilobytes
                    "PeakWorkingSetSize", Kilobytes("VmHWM"),
                    "WorkingSetPrivate", Kilobytes("RssAnon") * 1024,
                    "PercentProcessorTime", (long.Parse(fields[11]) + long.Parse(fields[12])) * UnitsPerClockTick,
                    "TimeStamp_Sys100NS", timestamp);
                // Listing the open files is the costly part: only for the query that asks
                if (countHandles)
                {
                    try
                    {
                        result["HandleCount"] = Directory.GetFileSystemEntries(directory + "/fd").Length;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // A process whose descriptor list this user may not read reports a
                        // HandleCount of 0 in this stub, whereas WMI reports the process's actual
                        // handle count.
                        result["HandleCount"] = 0;
                    }
                }

                return result;
            }
            catch (IOException)
            {
                // The process has ended
                return null;
            }
        }

        private static Dictionary<string, string> Fields(string text)
            => text.Split('\n')
                .Select(line => line.Split(new[] { ':' }, 2))
                .Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0].Trim())
                .ToDictionary(group => group.Key, group => group.First()[1].Trim());

        private static Dictionary<string, object> Properties(params object[] namesAndValues)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < namesAndValues.Length; index += 2)
            {
                result[(string)namesAndValues[index]] = namesAndValues[index + 1];
            }

            return result;
        }
    }
}
