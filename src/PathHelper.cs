using System;
using System.IO;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;

namespace Logging
{
    /// <summary>
    /// Checks whether a path is a reparse point of the symbolic-link or mount-point kind, so the
    /// log code can delete links planted at its folder and file paths.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class PathHelper
    {
        // Win32 Find File stuff
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            /// <summary>
            /// 260 and 14 are the fixed Win32 buffer sizes for the full name and the 8.3 short
            /// name; the marshalled layout must match the native struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        public enum FINDEX_INFO_LEVELS
        {
            FindExInfoStandard = 0,
            FindExInfoBasic = 1,
            FindExInfoMaxInfoLevel = 2
        }

        public enum FINDEX_SEARCH_OPS
        {
            FindExSearchNameMatch = 0,
            FindExSearchLimitToDirectories = 1,
            FindExSearchLimitToDevices = 2,
            FindExSearchMaxSearchOp
        }

        public enum ReparseTagType : uint
        {
            // The following are defines for known tag types
            IO_REPARSE_TAG_MOUNT_POINT =         0xA0000003,
            IO_REPARSE_TAG_HSM =                 0xC0000004
            // Tags reserved for Microsoft have the high bit set
            ,IO_REPARSE_TAG_SIS =                0x80000007,
            IO_REPARSE_TAG_DFS =                 0x8000000A,
            IO_REPARSE_TAG_SYMLINK =             0xA000000C,
            IO_REPARSE_TAG_DFSR =                0x80000012
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFileEx(
            string lpFileName,
            FINDEX_INFO_LEVELS fInfoLevelId,
            out WIN32_FIND_DATA lpFindFileData,
            FINDEX_SEARCH_OPS fSearchOp,
            IntPtr lpSearchFilter,
            int dwAdditionalFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);

        public const int FIND_FIRST_EX_LARGE_FETCH = 0x00000002;
        public const long INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Determines if the file represented by the given FileInfo is a symbolic link.
        /// </summary>
        /// <param name="fileInfo">The FileInfo object to check</param>
        /// <returns>True if file is a symbolic link; false otherwise</returns>
        public bool IsSymbolicLink(FileSystemInfo fileInfo)
        {
            bool isLink = false;

            // The attribute check comes first: a missing path or one without the ReparsePoint
            // attribute returns false without any Win32 call.
            if (!fileInfo.Exists || !fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                // File does not exist at all, so it can't be a symlink, or it doesn't have a reparse tag and is probably
                // not a symlink, so we can skip the unnecessary/expensive Win32 API calls
                return isLink;
            }

            WIN32_FIND_DATA findData;
            FINDEX_INFO_LEVELS findInfoLevel = FINDEX_INFO_LEVELS.FindExInfoStandard;
            int flags = 0;

            // The FindExInfoBasic and FIND_FIRST_EX_LARGE_FETCH options are only valid on Win7+ (kernel version 6.x)
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // Basic level leaves the short name unfilled, which this check never reads.
                findInfoLevel = FINDEX_INFO_LEVELS.FindExInfoBasic;
                flags = FIND_FIRST_EX_LARGE_FETCH;
            }

            IntPtr handle = FindFirstFileEx(fileInfo.FullName,
                                            findInfoLevel,
                                            out findData,
                                            FINDEX_SEARCH_OPS.FindExSearchNameMatch,
                                            IntPtr.Zero,
                                            flags);

            // Comparing as Int64 matches -1 on both 32- and 64-bit processes. A failed lookup
            // throws IOException rather than returning false; callers log it and rethrow.
            if (handle.ToInt64() == INVALID_HANDLE_VALUE)
            {
                // Couldn't find the file for some reason, so it can't be a symlink
                int hr = Marshal.GetHRForLastWin32Error();
                string description = "Unable to check file attributes for potential symbolic link " + fileInfo.FullName;

                // The low 16 bits of the HRESULT carry the Win32 code; zero means no error was
                // recorded, so no inner exception is attached.
                if ((hr & 0xFFFF) != 0)
                {
                    // If it is a Win32 error, include it
                    throw new IOException(description, Marshal.GetExceptionForHR(hr));
                }
                else
                {
                    throw new IOException(description);
                }
            }

            // When the ReparsePoint attribute is set, dwReserved0 holds the reparse tag. Symlinks
            // and mount points both count as links; other tags such as DFS or HSM return false.
            if (fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint) &&
                (findData.dwReserved0 == (uint)ReparseTagType.IO_REPARSE_TAG_SYMLINK ||
                 findData.dwReserved0 == (uint)ReparseTagType.IO_REPARSE_TAG_MOUNT_POINT))
            {
                isLink = true;
            }

            // The find handle is only valid past the check above, so it is closed here after the
            // tag has been read.
            FindClose(handle);

            return isLink;
        }
    }
}
