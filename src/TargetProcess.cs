/*
 * Builds per-process snapshots, keyed by PID, from WMI. Win32_Process supplies identity and
 * counters, and the raw process performance class supplies processor time, timestamps and the
 * private working set. CPU percentages come from differences between two snapshots, so GetAll
 * takes the previous dictionary and reuses its objects for PIDs still running. Reuse also keeps
 * each object's background owner lookup, which RefreshUserName polls on every snapshot and
 * CancelUserName drops once a process is gone. A failure in either query is logged once per
 * distinct stack trace, and whatever was collected before it is returned.
 */
using QuabeNix.Diagnostics;
using QuabeNix.Threading;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using QuabeNix;

namespace QuabeNix.ZALVOTOInventory
{
    internal sealed class TargetProcess
    {
        private static int? _processorCount;

        /// <summary>
        /// Counts logical processors once and caches the result. It sums NumberOfLogicalProcessors
        /// over all Win32_Processor rows, so two rows of 8 give 16, or falls back to one per row
        /// when that column is absent.
        /// </summary>
        private static int ProcessorCount
        {
            get
            {
                if (!_processorCount.HasValue)
                {
                    var data = Wmi.QueryTable("SELECT NumberOfLogicalProcessors FROM Win32_Processor");
                    if (data.Columns.Contains("NumberOfLogicalProcessors"))
                    {
                        _processorCount = data.Rows
                            .Cast<DataRow>()
                            .Sum(item => item["NumberOfLogicalProcessors"].Reflect()
                                .AsInt());
                    }
                    else
                    {
                        _processorCount = data.Rows.Count;
                    }
                }

                return _processorCount.Value;
            }
        }

        /// <summary>
        /// Raw counter values for one PID. CpuUsage is the only derived field and is filled in by
        /// GetPerformanceData.
        /// </summary>
        private sealed class Performance
        {
            public int CpuUsage { get; set; }
            public long ProcessorTime { get; set; }
            public long WorkingSetPrivate { get; set; }
            public ulong Timestamp { get; set; }
        }

        /// <summary>
        /// These hold the stack trace of the last logged failure, so an error that repeats every
        /// pass is logged only once until a different one occurs.
        /// </summary>
        private static string _lastGetAllError = string.Empty;
        private static string _lastGetPerfError = string.Empty;

        public static Dictionary<int, TargetProcess> GetAll(
            [CanBeNull] Dictionary<int, TargetProcess> last)
        {
            var result = new Dictionary<int, TargetProcess>();
            try
            {
                //-------------------------------------------
                // Get Performance Stuff
                // Get the existing performance so we can do Deltas to compute
                // percentages
                //-------------------------------------------
                var lastPerf = new Dictionary<int, Performance>();
                // Only processor time and timestamp are carried over, which is all the delta
                // calculation needs.
                if (last != null)
                {
                    foreach (var item in last.Values)
                    {
                        lastPerf[item.Pid] = new Performance
                        {
                            ProcessorTime = item.ProcessorTime,
                            Timestamp = item.Timestamp
                        };
                    }
                }

                var perf = GetPerformanceData(lastPerf);

                //-------------------------------------------
                // Get Process list
                //-------------------------------------------
                foreach (var row in Wmi.Query(@"SELECT ProcessID, ParentProcessId, Name, HandleCount, PageFaults, Priority, ThreadCount,
                    PeakWorkingSetSize, WorkingSetSize
                    FROM Win32_Process"))
                {
                    var pid = row["ProcessID"].Reflect()
                        .AsInt();
                    // Reusing the previous object keeps its UserName and any pending lookup; only
                    // new PIDs get a fresh object.
                    var value = last?.GetValueOrDefault(pid) ??
                                new TargetProcess(pid);

                    value.ParentPid = row["ParentProcessId"].Reflect()
                        .AsInt();
                    value.ImageName = row["Name"].AsString();
                    value.HandleCount = row["HandleCount"].Reflect()
                        .AsInt();
                    value.PageFaults = row["PageFaults"].Reflect()
                        .AsInt();
                    value.BasePriority = row["Priority"].Reflect()
                        .AsInt();
                    value.ThreadCount = row["ThreadCount"].Reflect()
                        .AsInt();
                    value.PeakMemoryUsage = row["PeakWorkingSetSize"].Reflect()
                        .AsLong();
                    value.MemoryUsage = row["WorkingSetSize"].Reflect()
                        .AsLong();
                    // Polls without blocking for long; until the lookup finishes, UserName reads
                    // processing...
                    value.RefreshUserName();

                    // Without a performance row, the CPU fields keep their previous values, or
                    // zero for a new process.
                    var performance = perf.GetValue(value.Pid);
                    if (performance != null)
                    {
                        value.CpuUsage = performance.CpuUsage;
                        value.ProcessorTime = performance.ProcessorTime;
                        value.Timestamp = performance.Timestamp;
                        // Raw processor time is in 100-nanosecond ticks, so dividing by
                        // TimeSpan.TicksPerSecond gives whole seconds, truncated: 25,000,000 ticks
                        // give 2.
                        value.CpuTime = (int)(value.ProcessorTime / TimeSpan.TicksPerSecond);
                        // The private working set replaces WorkingSetSize when it is positive,
                        // except for PID 0.
                        if (value.Pid > 0 &&
                            performance.WorkingSetPrivate > 0)
                        {
                            value.MemoryUsage =
                                performance.WorkingSetPrivate;
                        }
                    }

                    // A PID seen twice keeps the later row.
                    result[value.Pid] = value;
                }
            }
            catch (Exception error)
            {
                if (_lastGetAllError != error.GetFullStackTrace())
                {
                    _lastGetAllError = error.GetFullStackTrace();
                    Log.Current.Warning(error);
                }
            }

            return result;
        }

        private static Dictionary<int, Performance> GetPerformanceData(
            IDictionary<int, Performance> lastPerformance)
        {
            var result = new Dictionary<int, Performance>();
            try
            {
                foreach (var row in Wmi.Query(@"SELECT IDProcess, PercentProcessorTime, TimeStamp_Sys100NS, WorkingSetPrivate
                    FROM win32_perfrawdata_perfproc_process"))
                {
                    var pid = row["IDProcess"].Reflect()
                        .AsInt();
                    // WorkingSetPrivate falls back to 0 when the query result has no such column,
                    // which GetAll treats as not available.
                    result[pid] = new Performance
                    {
                        ProcessorTime = row["PercentProcessorTime"].Reflect()
                            .AsLong(),
                        Timestamp = (ulong)row["TimeStamp_Sys100NS"]
                            .Reflect()
                            .AsDecimal(),
                        WorkingSetPrivate = row.Table.Columns
                                .Contains("WorkingSetPrivate")
                            ? row["WorkingSetPrivate"].Reflect()
                                .AsLong()
                            : 0
                    };
                }

                // Sum of CPU percentages of all processes except PID 0, used to derive the Idle
                // value.
                var total = 0;
                foreach (var data in result)
                {
                    if (lastPerformance.ContainsKey(data.Key))
                    {
                        var cur = data.Value;
                        var last = lastPerformance[data.Key];

                        // A previous timestamp of 0 means the process had no performance data last
                        // time, so its CpuUsage stays 0 this pass.
                        if (last.Timestamp > 0)
                        {
                            // CPU share is the processor-time delta over the timestamp delta,
                            // scaled to percent and divided across logical processors. A delta of
                            // 5,000,000 over 20,000,000 with 4 processors gives 25 / 4 = 6.25,
                            // rounded to 6. Negative results are clamped to 0.
                            var value = (decimal)(cur.ProcessorTime -
                                                  last.ProcessorTime);
                            var interval = (decimal)(cur.Timestamp -
                                                     last.Timestamp);
                            // A zero interval throws DivideByZeroException, and a result too large
                            // for int throws on the cast; both are caught and give 0.
                            try
                            {
                                data.Value.CpuUsage =
                                    (int)Math.Round(Math.Max(
                                        value / interval * 100 / ProcessorCount,
                                        0));
                            }
                            catch (Exception)
                            {
                                data.Value.CpuUsage = 0;
                            }

                            if (data.Key != 0)
                            {
                                total += data.Value.CpuUsage;
                            }
                        }
                    }
                }

                //------------------------------------------------
                // Special handling for Idle process
                //------------------------------------------------
                if (result.ContainsKey(0))
                {
                    // Idle's computed value is replaced by what the other processes leave of 100.
                    // Others totalling 30 give 70, and the result never drops below 0.
                    result[0].CpuUsage = Math.Max(100 - total, 0);
                }
            }
            catch (Exception error)
            {
                if (_lastGetPerfError != error.GetFullStackTrace())
                {
                    _lastGetPerfError = error.GetFullStackTrace();
                    Log.Current.Warning(error);
                }
            }

            return result;
        }

        private TargetProcess(int pid)
        {
            Pid = pid;
        }

        public int BasePriority { get; private set; }
        public int CpuTime { get; private set; }
        public int CpuUsage { get; private set; }
        public int HandleCount { get; private set; }
        public string ImageName { get; private set; }
        public long MemoryUsage { get; private set; }
        public int PageFaults { get; private set; }
        public int ParentPid { get; private set; }
        public long PeakMemoryUsage { get; private set; }
        public int Pid { get; }
        public long ProcessorTime { get; private set; }
        public int ThreadCount { get; private set; }
        public ulong Timestamp { get; private set; }


        //---------------------------------------------------------------------------
        // Processes are the only thing that we really ever need to worry about
        // not being able to access like everything else in life.  So we kick off
        // a process to start getting and we do checks on it whenever.  The caller
        // does not wait.  We cache a cleaned up username as soon as we get it or
        // we try to get it again. 
        //---------------------------------------------------------------------------
        public string UserName { get; private set; }

        private bool _userNameFound;
        [CanBeNull]
        private Task<string> _getUserName;

        private static string GetUserName(int pid)
        {
            try
            {
                using (var managementObject = new ManagementObject(
                    string.Format(@"Win32_Process.Handle='{0}'", pid)))
                {
                    managementObject.Get();

                    // Set up the arguments for the Invoke and call
                    var args = new object[] { null, null };

                    managementObject.InvokeMethod("GetOwner", args);

                    var outParams =
                        args.Reverse()
                            .Select(item =>
                                item.AsString())
                            .ToList();

                    if (outParams.All(item => item.IsNotEmpty()))
                    {
                        return outParams.JoinWith(@"\");
                    }
                }
            }
            catch (Exception error)
            {
                // sometimes this fails with invalid paramater
                Log.Current.Debug(error);
            }

            return string.Empty;
        }

        /// <summary>
        /// Guards _getUserName and _userNameFound between RefreshUserName and CancelUserName.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// Starts the lookup on the first call and waits at most 1 ms per call for it to finish.
        /// Once it finishes, the result is kept for good even if it is empty, and the task is
        /// released, so later calls return at once.
        /// </summary>
        private void RefreshUserName()
        {
            if (!_userNameFound)
            {
                lock (_locker)
                {
                    if (!_userNameFound && _getUserName == null)
                    {
                        UserName = "processing...";
                        _getUserName =
                            Tasks.Run(() => GetUserName(Pid), false);
                    }

                    if (_getUserName?.Wait(1) == true)
                    {
                        UserName = _getUserName.Result;
                        _userNameFound = true;
                        _getUserName.Dispose();
                        _getUserName = null;
                    }
                }
            }
        }

        /// <summary>
        /// Drops any pending lookup without marking the name found, so a later RefreshUserName on
        /// this object would start a new one.
        /// </summary>
        public void CancelUserName()
        {
            lock (_locker)
            {
                _getUserName?.Cancel();
                _getUserName?.Dispose();
                _getUserName = null;
            }
        }
    }
}
