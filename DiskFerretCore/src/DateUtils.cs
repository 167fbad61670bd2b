using System;
using System.Runtime.InteropServices;

namespace DiskFerretCore
{
    public static class DateUtils
    {
        static readonly DateTime epoch_ = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static long ToJavaTime(DateTime time)
        {
            return (long)(time.ToUniversalTime() - epoch_).TotalMilliseconds;
        }

        /// <summary>
        /// The native FILETIME, as WIN32_FIND_DATA lays it out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }
    }
}
