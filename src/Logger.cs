using QuabeNix.Containers;
using QuabeNix.Diagnostics;
using QuabeNix.Units;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using QuabeNix;

namespace QuabeNix.ZALVOTOInventory
{
    /// <summary>
    /// Collects messages from Write in a queue and appends them to one log file in batches, every 5
    /// seconds, on the timer thread. Runs of identical consecutive messages are collapsed into one
    /// line plus a repeat count.
    /// </summary>
    public class Logger
    {
        //---------------------------------------------------------------------------
        public static Logger Current => _current.Value;
        [NotNull] static OnDemand<Logger> _current { get; } = new OnDemand<Logger>();

        [CanBeNull]
        private System.Timers.Timer _timer;
        /// <summary>
        /// The default puts the log next to the working folder rather than inside it, e.g.
        /// "C:\run\abc" gives "C:\run\abc.log".
        /// </summary>
        private readonly string _logFilename = $"{Environment.CurrentDirectory.TrimEnd('\\')}.log";
        private readonly ConcurrentQueue<Tuple<DateTime, string>> _queue = new ConcurrentQueue<Tuple<DateTime, string>>();
        private string _lastMessage = string.Empty;
        private long _lastMessageCount = 0;
        private readonly long _maxLogSize = 2 * ByteMeasure.Megabyte.Size;

        //---------------------------------------------------------------------------
        private Logger()
        {
            var directoryName = Environment.CurrentDirectory.TrimEnd('\\');
            var folderName = Path.GetFileName(directoryName);
            // The greedy group keeps everything before the last "service-<digits>". For example,
            // "C:\apps\service-12" gives a log path of "C:\apps\monitor.log".
            var match = Regex.Match(directoryName, @"(.*)service-\d+");
            // A GUID-named folder keeps the default name and is checked before the service
            // pattern.
            if (Guid.TryParse(folderName, out Guid _))
            {
                _logFilename = $"{directoryName}.log";
            }
            else if (match.Success)
            {
                _logFilename = $"{match.Groups[1].Value}monitor.log";
            }

            // AutoReset is false, so the timer fires only once per Start. WriteToDebugLogFile
            // restarts it after each batch, so two batches never overlap.
            _timer = new System.Timers.Timer
            {
                Interval = TimeSpan.FromSeconds(5).TotalMilliseconds,
                AutoReset = false
            };
            _timer.Elapsed += (sender, args) => WriteToDebugLogFile();
            _timer?.Start();
        }

        //---------------------------------------------------------------------------
        public void Write(string message)
        {
            // A null timer means logging has stopped or been flushed. New messages are then
            // dropped, so the queue cannot keep growing.
            if (_timer != null)
            {
                _queue.Enqueue(new Tuple<DateTime, string>(DateTime.Now, message));
            }
        }

        //---------------------------------------------------------------------------
        private void WriteToDebugLogFile()
        {
            try
            {
                try
                {
                    //------------------------------------------------
                    // Check the current size of the log file.  If
                    // it is too big then the ZALVOTOMonitor will run REALLY
                    // slowly.  That might screw things up so just
                    // stop logging if that is the case.
                    //------------------------------------------------
                    if (FileSystem.SafeFileExists(_logFilename))
                    {
                        var info = new FileInfo(_logFilename);
                        // Above 2 MB, the timer is disposed and set to null so Write stops
                        // queueing. The pending batch is discarded, and the notice is the last
                        // text written.
                        if (info.Length > _maxLogSize)
                        {
                            _timer?.Dispose();
                            _timer = null;
                            File.AppendAllText(_logFilename,
                                "Log file to large. Stopping logs");
                            _queue.DequeueAll();
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // okay, but this means that if the log file is fubar then
                    // every time you write to it this will kick in...
                    // that should be fine, it will just slow that process down
                    // a bit.  Actually, === bad
                }

                var text = new StringBuilder();
                foreach (var message in _queue.DequeueAll())
                {
                    // _lastMessage and _lastMessageCount carry over between timer ticks, so a run
                    // of repeats that spans several batches is still collapsed. The count is
                    // written only when a different message arrives.
                    if (message.Item2.Equals(_lastMessage))
                    {
                        _lastMessageCount++;
                    }
                    else
                    {
                        //------------------------------------------------
                        // If there were any messages last time then list
                        // that before writing out the current message
                        //------------------------------------------------
                        if (_lastMessageCount > 0)
                        {
                            // Example: "A" queued three times and then "B" gives the line "A",
                            // then "...appears 2 more times", then "B".
                            text.AppendLine(
                                $"...appears {_lastMessageCount} more {"time".Plural("times", _lastMessageCount)}");
                            _lastMessageCount = 0;
                        }

                        _lastMessage = message.Item2;
                        text.AppendLine($"{message.Item1} - {message.Item2}");
                    }
                }

                File.AppendAllText(_logFilename, text.ToString());
                // The timer restarts only after the batch has been appended, which is what
                // AutoReset = false relies on.
                _timer?.Start();
            }
            catch (ThreadAbortException)
            {
                // ResetAbort stops the abort from being raised again when the catch ends. The
                // timer is then dropped, so logging stops.
                Thread.ResetAbort();
                _timer?.Dispose();
                _timer = null;
            }
            catch (Exception)
            {
                // okay, but this means that if the log file is fubar then
                // every time you write to it this will kick in...
                // that should be fine, it will just slow that process down
                // a bit.  Actually, === bad
            }
        }

        //---------------------------------------------------------------------------
        public void Flush()
        {
            try
            {
                // The timer is set to null before the final write, so Write drops any later
                // messages and the final call does not restart it. The remaining queue is written
                // on the calling thread.
                _timer?.Stop();
                _timer?.Dispose();
                _timer = null;
                WriteToDebugLogFile();
            }
            catch (Exception)
            {
            }
        }
    }
}
