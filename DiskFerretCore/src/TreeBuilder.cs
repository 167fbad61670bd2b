/*
 * Declares the managed layout of the Win32 find-data record used by native file-enumeration calls,
 * plus a parameterless stop-notification delegate and a completion delegate carrying the sender, a
 * success flag and a message.
 */
using System;
using System.Runtime.InteropServices;

namespace DiskFerretCore
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct WIN32_FIND_DATA
    {
        public uint dwFileAttributes;
        public DateUtils.FILETIME ftCreationTime;
        public DateUtils.FILETIME ftLastAccessTime;
        public DateUtils.FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        /// <summary>
        /// The file name is an inline buffer of 260 characters; CharSet.Auto picks ANSI or Unicode
        /// to suit the platform.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    public delegate void DeamonStopEventHandler();
    public delegate void TreeBuilderCompleteEventHandler(Object sender, bool fSuccess, string msg);

}
