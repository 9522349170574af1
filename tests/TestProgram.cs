using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using QuabeNix.Threading;
using Xunit;

namespace QuabeNix.ZALVOTOInventory.Tests
{
    /// <summary>
    /// The built program, copied to a folder of a test's own and run there under Mono
    /// </summary>
    internal static class TestProgram
    {
        /// <summary>
        /// The test's build output, which holds the program and the libraries it needs.
        /// </summary>
        private static string BuildDirectory => Path.GetDirectoryName(typeof(Program).Assembly.Location);

        public static string NewFolder(params string[] names)
        {
            // Each call makes a fresh GUID-named folder under the temp directory, so tests never
            // share files. The names add subfolders, for example agent/bin/monitor.
            var folder = Path.Combine(new[] { Path.GetTempPath(), "zalvoto-tests", Guid.NewGuid().ToString() }.Concat(names).ToArray());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string CopyTo(string folder)
        {
            foreach (var file in Directory.GetFiles(BuildDirectory))
            {
                // File.Copy throws when the file already exists, so this suits only a fresh
                // folder. Subfolders of the build output are not copied.
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            return folder;
        }

        /// <summary>
        /// Starts the program in <paramref name="folder"/>; its output and errors go to files there,
        /// since the copies that it starts hold on to what it was given
        /// </summary>
        public static Process Start(string folder, string arguments)
        {
            var exe = Path.GetFileName(typeof(Program).Assembly.Location);
            // With exec, the shell's process becomes mono itself, so Kill, WaitForExit and
            // ExitCode reach the program. The shell splits the arguments, so they must not hold
            // quotes or shell characters.
            return Process.Start(new ProcessStartInfo("sh", $"-c 'exec mono {exe} {arguments} > output.txt 2> error.txt'")
            {
                WorkingDirectory = folder,
                UseShellExecute = false
            });
        }

        public static (int ExitCode, string Output, string Error) Run(string folder, string arguments)
        {
            using (var process = Start(folder, arguments))
            {
                // Fails the test after 60 s instead of hanging. The output files are read only
                // after exit, when they are complete.
                Assert.True(process.WaitForExit(60000));
                return (process.ExitCode, File.ReadAllText(Path.Combine(folder, "output.txt")),
                    File.ReadAllText(Path.Combine(folder, "error.txt")));
            }
        }

        public static object Query(string databaseFile, string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + databaseFile))
            {
                connection.Open();
                using (var command = new SqliteCommand(sql, connection))
                {
                    // ExecuteScalar gives the first column of the first row, or null when there is
                    // none, as after an update or insert.
                    return command.ExecuteScalar();
                }
            }
        }

        public static bool WaitFor(TimeSpan timeout, Func<bool> condition)
            => Threads.WaitFor(timeout, () => Holds(condition));

        private static bool Holds(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (SqliteException)
            {
                // The program has not made the table yet
                return false;
            }
        }
    }
}
