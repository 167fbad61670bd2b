// Stand-in for System.Management (WMI), which Mono does not implement. It holds only what
// DeamonMonitor calls and answers Win32_LogicalDisk for this machine alone, from DriveInfo; any
// other host fails as an unreachable host does. On Windows the framework's own is used.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Management
{
    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options) { Path = path; }
        public string Path { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope scope_;
        readonly ObjectQuery query_;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { scope_ = scope; query_ = query; }

        public ManagementObjectCollection Get()
        {
            // The path is \\host\namespace.
            string host = scope_.Path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)[0];
            if (host != "." && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                && !host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            if (!query_.QueryString.EndsWith("FROM Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only Win32_LogicalDisk is answered: " + query_.QueryString);
            return new ManagementObjectCollection(DriveInfo.GetDrives().Select(d => new ManagementObject(d)).ToArray());
        }

        // The stand-in holds nothing that needs releasing.
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly ManagementObject[] objects_;

        internal ManagementObjectCollection(ManagementObject[] objects) { objects_ = objects; }

        public IEnumerator GetEnumerator() { return objects_.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObject
    {
        readonly DriveInfo drive_;

        internal ManagementObject(DriveInfo drive) { drive_ = drive; }

        /// <summary>
        /// Read when asked, as a drive that is not asked about may not answer.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case "Name": return drive_.Name;
                    case "Size": return (ulong)drive_.TotalSize;
                    case "FreeSpace": return (ulong)drive_.TotalFreeSpace;
                    case "FileSystem": return drive_.DriveFormat;
                    default: throw new ArgumentException("Not found", nameof(propertyName));
                }
            }
        }
    }
}
