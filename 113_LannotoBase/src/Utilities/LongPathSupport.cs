using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Lannoto.Base.Utilities
{
    /// <summary>
    /// Opens files through the Win32 CreateFile call, so that paths with the \\?\ prefix (longer
    /// than MAX_PATH) and flags such as write-through can be used.
    /// </summary>
    public static class LongPathSupport
    {
        [Flags]
        public enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000
        }

        [Flags]
        public enum EFileShare : uint
        {
            None = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004
        }

        public enum ECreationDisposition : uint
        {
            New = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5
        }

        [Flags]
        public enum EFileAttributes : uint
        {
            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Normal = 0x00000080,
            BackupSemantics = 0x02000000,
            NoBuffering = 0x20000000,
            Write_Through = 0x80000000
        }

        /// <summary>
        /// The handle is invalid when the call fails; Marshal.GetLastWin32Error then gives the
        /// cause.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(
            string lpFileName,
            EFileAccess dwDesiredAccess,
            EFileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            ECreationDisposition dwCreationDisposition,
            EFileAttributes dwFlagsAndAttributes,
            IntPtr hTemplateFile);
    }
}
