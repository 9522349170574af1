using System;
using System.IO;
using System.Linq;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    public class InstallTests
    {
        [Fact]
        public void Install_StartsAFreshCopyAndRemovesTheCopiesThatEnded()
        {
            var exeFolder = TestProgram.CopyTo(TestProgram.NewFolder("agent", "bin", "monitor"));
            // Each installed copy gets a folder named by its GUID under ValteZo, three levels
            // above the exe folder.
            var valteZo = Path.Combine(exeFolder, "..", "..", "..", "ValteZo");

            var monitor = Install(exeFolder, "processes");
            Assert.True(File.Exists(Path.Combine(valteZo, monitor, "addresses.xml")));
            Assert.True(TestProgram.WaitFor(TimeSpan.FromSeconds(30), () =>
                (long)TestProgram.Query(Path.Combine(valteZo, monitor, "monitor.db"), "select count(*) from Processes") > 0));

            var wake = Install(exeFolder, "wake");
            Assert.True(TestProgram.WaitFor(TimeSpan.FromSeconds(30), () =>
                (string)TestProgram.Query(Path.Combine(valteZo, wake, "monitor.db"), "select Command from CommandInfo") == "wake"));
            Assert.True(TestProgram.WaitFor(TimeSpan.FromSeconds(30), () => File.Exists(Path.Combine(valteZo, wake + ".log"))));
            Assert.True(Directory.Exists(Path.Combine(valteZo, monitor)));

            // Once the processes copy is killed, the next install removes its folder, along with
            // the folder and log of the wake copy, which has already ended.
            KillCopy(monitor);
            Install(exeFolder, "wake");
            Assert.False(Directory.Exists(Path.Combine(valteZo, monitor)));
            Assert.False(Directory.Exists(Path.Combine(valteZo, wake)));
            Assert.False(File.Exists(Path.Combine(valteZo, wake + ".log")));
        }

        [Fact]
        public void Install_FailsWithTheCopysErrorWhenTheCopyEndsWithoutItsLock()
        {
            var exeFolder = TestProgram.CopyTo(TestProgram.NewFolder("agent", "bin", "monitor"));

            // The copy ignores "unknown" and exits without taking its lock, so install fails with
            // an error that has an empty message.
            var result = TestProgram.Run(exeFolder, "install unknown");

            Assert.NotEqual(0, result.ExitCode);
            Assert.Equal("<Error Type=\"System.Exception\" Message=\"\" />", result.Error.Trim());
        }

        private static string Install(string exeFolder, string command)
        {
            var result = TestProgram.Run(exeFolder, "install " + command);
            Assert.Equal(0, result.ExitCode);
            // Guid.Parse throws on anything but a single GUID, so the trimmed output must be
            // exactly the new copy's GUID.
            return Guid.Parse(result.Output.Trim()).ToString();
        }

        private static void KillCopy(string guid)
        {
            // A copy is found by its GUID on the command line. /proc/<pid>/cmdline holds the
            // arguments separated by NUL bytes, and Contains still matches the GUID.
            foreach (var directory in Directory.GetDirectories("/proc").Where(item => Path.GetFileName(item).All(char.IsDigit)))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(directory, "cmdline")).Contains(guid))
                    {
                        System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(directory))).Kill();
                    }
                }
                catch (IOException)
                {
                    // That process has ended
                }
            }
        }
    }
}
