using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;
namespace Lannoto.WindowsAgent.Providers.Controller
{
    public static class NativeMethods
    {
        public const uint GENERIC_WRITE = 0x40000000;

        private const uint CREATE_ALWAYS = 2;

        /// <summary>
        /// Value of OS_ANYSERVER passed to shlwapi IsOS; it is true on any server edition.
        /// </summary>
        private const int OS_ANYSERVER = 29;

        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "IsOS")]
        private static extern bool IsOS(int os);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string lpFileName,
           uint dwDesiredAccess,
           uint dwShareMode,
           IntPtr lpSecurityAttributes, // Actually of type SecurityAttributes *, but this never gets used
           uint dwCreationDisposition,
           uint dwFlagsAndAttributes,
           IntPtr hTemplateFile); // Actually of type HANDLE, but this never gets used

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern int CloseHandle(IntPtr handle);

        private static readonly UIntPtr HKEY_USERS = new UIntPtr(0x80000003u);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegLoadKey(UIntPtr hKey, string lpSubKey, string lpFile);

        /// <summary>
        /// Makes a user's registry hive readable as HKEY_USERS\sid: true when it is loaded already
        /// (the user is logged on) or loads now from the profile's NTUSER.dat, which needs the
        /// backup and restore privileges the service account holds.
        /// </summary>
        public static bool LoadUserRegistryKey(string sid, string hivePath)
        {
            using (var key = Registry.Users.OpenSubKey(sid))
            {
                if (key != null)
                {
                    return true;
                }
            }

            return File.Exists(hivePath) && RegLoadKey(HKEY_USERS, sid, hivePath) == 0;
        }

        public static bool IsWindowsServer()
        {
            return IsOS(OS_ANYSERVER);
        }

        /// <summary>
        /// Returns an unmanaged handle to a newly created (or overwritten) file with the specified name.
        /// Only generic access rights are allowed, and no attributes or security can be specified.
        /// </summary>
        public static SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint flagsAndAttributes)
        {
            return CreateFile(fileName, desiredAccess, 0, IntPtr.Zero, CREATE_ALWAYS, flagsAndAttributes, IntPtr.Zero);
        }
    }
}
