// Stands in for System.Management's ManagementObject, which Mono leaves unimplemented: the
// members that TargetProcess.GetUserName calls, answering Win32_Process.GetOwner from /proc.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using QuabeNix;

namespace System.Management
{
    public sealed class ManagementObject : IDisposable
    {
        private readonly string _path;
        [CanBeNull]
        private string _status;

        public ManagementObject(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Reads the object; fails as WMI does when the process is gone
        /// </summary>
        public void Get()
        {
            var match = Regex.Match(_path, @"^Win32_Process\.Handle='(\d+)'$", RegexOptions.IgnoreCase);
            try
            {
                _status = match.Success ? File.ReadAllText($"/proc/{match.Groups[1].Value}/status") : null;
            }
            catch (IOException)
            {
                _status = null;
            }

            if (_status == null)
            {
                throw new InvalidOperationException("Not found");
            }
        }

        /// <summary>
        /// GetOwner: args[0] gets the owner's user name, args[1] the machine's name
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner" || _status == null)
            {
                throw new InvalidOperationException("Invalid method " + methodName);
            }

            var uid = Regex.Match(_status, @"^Uid:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value;
            args[0] = File.ReadLines("/etc/passwd")
                .Select(line => line.Split(':'))
                .FirstOrDefault(fields => fields.Length > 2 && fields[2] == uid)?[0] ?? uid;
            args[1] = Environment.MachineName;
            return 0u;
        }

        public void Dispose()
        {
            _status = null;
        }
    }
}
