using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class ProcessMonitorTests
    {
        [Fact]
        public void Processes_PublishesTheTableKillsOnRequestAndEndsAMinuteAfterTheLastKeepAlive()
        {
            var folder = TestProgram.CopyTo(TestProgram.NewFolder("monitor"));
            var database = Path.Combine(folder, "monitor.db");
            // A sleep child of this test process, so its parent pid, image name, thread count and
            // owner are known in advance.
            using (var victim = Process.Start("sleep", "120"))
            using (var monitor = TestProgram.Start(folder, "processes"))
            {
                var owner = $@"{Environment.MachineName}\{Environment.UserName}";
                // The Processes table may not exist until the first scan. WaitFor counts a missing
                // table as "not yet".
                Assert.True(TestProgram.WaitFor(TimeSpan.FromSeconds(30), () =>
                    (string)TestProgram.Query(database,
                        $"select ParentPid || ' ' || ImageName || ' ' || ThreadCount || ' ' || UserName from Processes where Pid = {victim.Id}")
                    == $"{Process.GetCurrentProcess().Id} sleep 1 {owner}"));
                Assert.Equal("processes", TestProgram.Query(database, "select Command from CommandInfo"));

                TestProgram.Query(database, "update CommandInfo set KeepAlive = KeepAlive + 1");
                var lastKeepAlive = Stopwatch.StartNew();
                // Both requests, including the one for 999999, must be taken off KillProcesses,
                // whether or not a process was killed.
                TestProgram.Query(database, $"insert into KillProcesses values ({victim.Id}); insert into KillProcesses values (999999)");
                Assert.True(victim.WaitForExit(10000));
                Assert.True(TestProgram.WaitFor(TimeSpan.FromSeconds(10), () =>
                    (long)TestProgram.Query(database, "select count(*) from KillProcesses") == 0));

                Assert.True(monitor.WaitForExit(90000));
                // Timed from just after the last keep-alive bump. The monitor must end about a
                // minute later, with slack for scan timing.
                Assert.InRange(lastKeepAlive.Elapsed.TotalSeconds, 55, 80);
                Assert.Equal(0, monitor.ExitCode);
                // The run's log lies beside its folder, named after the folder with ".log" added.
                Assert.EndsWith(" - Done", File.ReadAllLines(folder + ".log").Last());
            }
        }
    }
}
