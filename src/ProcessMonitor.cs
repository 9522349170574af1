/*
 * Publishes a live process list to the SQLite database and kills processes on request. Run
 * recreates the Processes and KillProcesses tables, then loops while Program.KeepAlive holds. Each
 * pass takes a snapshot through TargetProcess.GetAll, replaces every Processes row in one
 * transaction, kills each PID queued in KillProcesses and cancels owner lookups for processes that
 * have gone. Each snapshot is fed back into the next GetAll call, which needs the previous values
 * to compute CPU percentages.
 */
using System;
using System.Collections.Generic;
using QuabeNix.Containers;
using QuabeNix.Data;
using QuabeNix.Diagnostics;
using QuabeNix.Threading;
using QuabeNix;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Runs a monitor of system processes and puts the results in a database
    /// </summary>
    internal sealed class ProcessMonitor
    {
        //---------------------------------------------------------------------------
        private void ProcessKills()
        {
            var database = (SqliteDatabaseManager)DatabaseManager.Current;
            using (var con = database.Connect())
            {
                // All queued PIDs are read first. Each row is deleted whether or not the kill
                // worked, so a failed kill, for example of a process that has already exited, is
                // not retried.
                var pids = con.QueryInts("select Pid from KillProcesses");
                foreach (var pid in pids)
                {
                    //------------------------------------------------
                    // Kill the pid
                    //------------------------------------------------
                    try
                    {
                        System.Diagnostics.Process.GetProcessById(pid)
                            .Kill();
                    }
                    catch (Exception error)
                    {
                        Log.Current.Debug(error);
                    }

                    //------------------------------------------------
                    // Delete the pid
                    //------------------------------------------------
                    con.Execute("delete from KillProcesses where Pid = @0", pid);
                }
            }
        }

        //---------------------------------------------------------------------------
        public void Run()
        {
            Logger.Current.Write("Run ProcessMonitor");
            
            Dictionary<int, TargetProcess> last;

            var database = (SqliteDatabaseManager)DatabaseManager.Current;
            using (var con = database.Connect())
            {
                // Both tables are dropped and recreated so rows from an earlier run, including
                // stale kill requests, do not carry over.
                con.Execute("drop table if exists Processes");
                con.Schema.CreateTable("Processes", null,
                        "Pid", "ParentPid", "ImageName",
                        "CpuUsage", "CpuTime", "MemoryUsage",
                        "PeakMemoryUsage", "PageFaults", "UserName",
                        "BasePriority", "HandleCount", "ThreadCount");

                con.Execute("drop table if exists KillProcesses");
                con.Schema.CreateTable("KillProcesses", null,
                        "Pid");
            }

            // The first snapshot has no predecessor, so it carries no CPU percentages and only
            // serves as the baseline.
            last = TargetProcess.GetAll(null);

            // The 2-second pause gives the first loop pass a measurable interval for the CPU
            // deltas.
            System.Threading.Thread.Sleep(2000);

            while (Program.KeepAlive)
            {
                var runTimer = new System.Diagnostics.Stopwatch();
                runTimer.Start();

                // GetAll reuses the TargetProcess objects of surviving PIDs, so oldProcesses and
                // last share those entries.
                var oldProcesses = last;
                last = TargetProcess.GetAll(last);
                Logger.Current.Write($"{last.Count} processes found");
                using (var con = database.Connect())
                {
                    using (var trans = con.BeginTransaction())
                    {
                        // Delete and insert run in one transaction, so the table moves from one
                        // full snapshot to the next. If GetAll failed and returned an empty
                        // dictionary, the table stays empty for that pass.
                        con.Execute("delete from Processes");
                        foreach (var item in last.Values)
                        {
                            con.Insert("Processes",
                                    "Pid, ParentPid, ImageName, " +
                                    "CpuUsage, CpuTime, MemoryUsage, " +
                                    "PeakMemoryUsage, PageFaults, UserName, " +
                                    "BasePriority, HandleCount, ThreadCount",
                                item.Pid, item.ParentPid, item.ImageName,
                                item.CpuUsage, item.CpuTime, item.MemoryUsage,
                                item.PeakMemoryUsage, item.PageFaults, item.UserName,
                                item.BasePriority, item.HandleCount, item.ThreadCount);
                        }

                        trans.Commit();
                    }

                    // Kill requests are handled once per pass, after the new snapshot is
                    // committed.
                    ProcessKills();
                }

                //------------------------------------------------
                // Find orphaned processes
                //------------------------------------------------
                oldProcesses.RemoveKeys(last.Keys);
                // With the current PIDs removed, oldProcesses holds only processes that exited
                // since the last pass, and their pending owner lookups are cancelled.
                oldProcesses.ForEach(item => item.Value.CancelUserName());

                //------------------------------------------------
                // Sleep to even out the the runs.  We could
                // compare database times (created and now) against 
                // the local clock but that would be a to restructive
                // of the database
                //------------------------------------------------
                runTimer.Stop();
                System.Threading.Thread.Sleep(2000);
            }

            // On shutdown every remaining lookup is cancelled.
            last.ForEach(item => item.Value.CancelUserName());
            Logger.Current.Write("Done");
        }
    }
}
