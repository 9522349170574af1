/*
 * Runs the program from the command line in one of two modes. With "install" and a command, it
 * clears stale instance folders under a shared root, copies its own files into a new GUID-named
 * folder, sets up that folder's database and starts the copy with the command. It then waits for
 * the copy's lock file and prints the GUID. With a first argument that parses as CommandOptions,
 * it holds monitor.lock in its own folder, records the command in CommandInfo and runs
 * ProcessMonitor or WakeOnLan. Failures are written to standard error in encoded form, which the
 * installing parent reads back.
 */
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.Threading;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using QuabeNix;

namespace QuabeNix.ZALVOTOInventory
{
    internal static class Program
    {
        /// <summary>
        /// The last KeepAlive value read from CommandInfo and the time it last changed. The date
        /// starts when the type loads, so a fresh instance stays alive for its first 60 seconds
        /// even while the stored value is still 0.
        /// </summary>
        private static int _lastKeepAlive;
        private static DateTime _lastKeepAliveDate = DateTime.Now;

        static Program()
        {
            Logger.Current.Write("Initializing LibraryProgramInfo");
            try
            {
                // An exception from ProgramInfo.Initialize is only logged, so it does not escape
                // the static constructor and leave Program unusable.
                ProgramInfo.Initialize<LibraryProgramInfo>(true);
            }
            catch (Exception error)
            {
                Logger.Current.Write("Error initializing. " + error.Message);
            }
        }

        public static ILibraryProgramInfo Info => LibraryProgramInfo.Root;

        /// <summary>
        /// Works as a heartbeat: some other writer has to change CommandInfo.KeepAlive at least
        /// once a minute. A changed value resets the clock and returns true. An unchanged value
        /// returns true only while fewer than 60 seconds have passed since the last change.
        /// </summary>
        public static bool KeepAlive
        {
            get
            {
                var database = (SqliteDatabaseManager) DatabaseManager.Current;
                using (var con = database.Connect())
                {
                    var value = con.QueryInt("select KeepAlive from CommandInfo");
                    if (value != _lastKeepAlive)
                    {
                        _lastKeepAlive = value;
                        _lastKeepAliveDate = DateTime.Now;
                        return true;
                    }

                    return _lastKeepAliveDate.Elapsed().TotalSeconds < 60;
                }
            }
        }

        private static string _rootDirectory;

        /// <summary>
        /// Climbs three levels above the assembly directory, appends ValteZo and caches the result.
        /// For C:\a\b\c\d this gives C:\a\ValteZo.
        /// </summary>
        private static string RootDirectory
        {
            get
            {
                if (_rootDirectory == null)
                {
                    _rootDirectory = AppInfo.Executing.AssemblyDirectory;
                    _rootDirectory = Path.GetDirectoryName(_rootDirectory);
                    _rootDirectory = Path.GetDirectoryName(_rootDirectory);
                    _rootDirectory = Path.GetDirectoryName(_rootDirectory);
                    _rootDirectory = Path.Combine(_rootDirectory.AsString(), "ValteZo");
                }

                return _rootDirectory;
            }
        }

        enum CommandOptions
        {
            processes,
            wake
        }

        /// <summary>
        /// Removes instance folders whose monitor.lock is not held, since a running instance keeps
        /// that lock for its whole run. It then removes each .log file in the root whose path
        /// without the extension names no existing folder, which matches the {folder}.log name the
        /// logger picks for GUID-named folders.
        /// </summary>
        private static void Cleanup()
        {
            if (Directory.Exists(RootDirectory))
            {
                foreach (var directory in Directory.GetDirectories(RootDirectory))
                {
                    if (!LockFile.IsLocked(Path.Combine(directory,
                        "monitor.lock")))
                    {
                        FileSystem.TryDeleteDirectory(directory, true);
                    }
                }

                foreach (var file in Directory.GetFiles(RootDirectory,
                    "*.log"))
                {
                    var match = Regex.Match(file, @"(.*)\.log");
                    if (match.Success &&
                        !FileSystem.SafeDirectoryExists(match.Groups[1].Value))
                    {
                        FileSystem.TryDeleteFile(file);
                    }
                }
            }
        }

        private static string Install(string command)
        {
            Cleanup();
            // The GUID is both the folder name and Install's return value, which Main prints so
            // the caller can find the instance.
            var guid = Guid.NewGuid()
                .ToString();
            var directoryName = Path.Combine(RootDirectory, guid);
            Directory.CreateDirectory(directoryName);
            // Only top-level files are copied; subdirectories of the assembly directory are not.
            foreach (var fileName in Directory.GetFiles(AppInfo.Executing
                .AssemblyDirectory))
            {
                File.Copy(fileName,
                    Path.Combine(directoryName,
                        Path.GetFileName(fileName)
                            .AsString()));
            }

            var schema = new Schema(directoryName);
            // Initializing here creates monitor.db in the new folder before the child starts.
            DatabaseManager.Initialize(schema,
                new TargetDatabaseConfig(schema));
            var lockFileName = Path.Combine(directoryName, "monitor.lock");
            var process = Assertion.NotNull(Process.Start(new ProcessStartInfo(
                Path.Combine(directoryName,
                    Path.GetFileName(AppInfo.Executing.AssemblyFileName)
                        .AsString()),
                command)
            {
                // The working directory is the GUID folder, so the child's logger writes to
                // {folder}.log. Standard error is redirected so a failed start can be reported.
                WorkingDirectory = directoryName,
                UseShellExecute = false,
                RedirectStandardError = true
            }));
            // The child creates monitor.lock only after its first argument parses as a command, so
            // the file appearing within 30 seconds counts as a successful start.
            if (!Threads.WaitFor(TimeSpan.FromSeconds(30),
                () => File.Exists(lockFileName)))
            {
                if (process.HasExited)
                {
                    var error =
                        process.StandardError.ReadToEnd();
                    // A child that fails inside Main writes an encoded error to standard error. If
                    // that decodes to a non-empty error it is rethrown as ErrorException;
                    // otherwise the raw text becomes the exception message.
                    var zalvotoError = Error.Create(error);
                    if (zalvotoError.IsNotEmpty)
                    {
                        throw new ErrorException(zalvotoError);
                    }

                    throw new Exception(error);
                }

                // A child that is still running without a lock file after 30 seconds counts as
                // hung and is killed.
                process.Kill();
                throw new Exception("Process froze on start");
            }

            return guid;
        }

        static int Main(string[] args)
        {
            try
            {
                // Run is tried first. The install path runs only when Run declines and there are
                // exactly two arguments whose first is install. With no arguments, or any other
                // unmatched input, Main does nothing and returns 0.
                if (args.Length < 1 ||
                    !Run(args))
                {
                    if (args.Length == 2 &&
                        args[0].Equals("install"))
                    {
                        Console.WriteLine(Install(args[1]));
                    }
                }

                return 0;
            }
            catch (Exception error)
            {
                // Exit code -1 plus the encoded error on standard error is what Install reads from
                // a failed child.
                Log.Current.Error(error);
                Console.Error.WriteLine(Error.Create(error).EncodeAsString());
                return -1;
            }
            finally
            {
                // Flush stops the logger's timer and writes any queued messages synchronously, so
                // they are not lost at exit.
                Logger.Current.Flush();
            }
        }

        private static bool Run(string[] args)
        {
            CommandOptions? option = null;
            // Enum.TryParse is case-sensitive here and also accepts numeric strings. An undefined
            // number such as 5 still takes the lock and inserts the CommandInfo row, then matches
            // no case and returns false.
            if (Enum.TryParse(args[0], out CommandOptions parsedOption))
            {
                option = parsedOption;
            }

            if (option != null)
            {
                // The lock is held until the monitor returns; Install waits for this file to
                // appear, and Cleanup skips folders whose lock is held.
                using (new LockFile(Path.Combine(AppInfo.Executing.AssemblyDirectory,
                    "monitor.lock")))
                {
                    var schema =
                        new Schema(AppInfo.Executing.AssemblyDirectory);
                    var config = new TargetDatabaseConfig(schema);
                    DatabaseManager.Initialize(schema, config);

                    ((SqliteDatabaseManager)DatabaseManager.Current).UpdateSchema();

                    var database = (SqliteDatabaseManager)DatabaseManager.Current;
                    using (var con = database.Connect())
                    {
                        // Records the command and version with KeepAlive starting at 0, which
                        // matches the initial _lastKeepAlive.
                        con.Execute("insert into CommandInfo values (@0, @1, 0)", option,
                            AppInfo.Executing.Version);
                    }

                    switch (option)
                    {
                        case CommandOptions.processes:
                            new ProcessMonitor().Run();
                            return true;

                        case CommandOptions.wake:
                            new WakeOnLan().Run(args);
                            return true;
                    }
                }
            }

            return false;
        }
    }
}
