/*
 * Resolves a mapped drive letter to its network path through the Windows WNetGetConnection
 * function, and falls back to the local root when the drive is not a letter or not mapped.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace Lannoto.ErrorReporter
{
    public static class Pathing
    {
        /// <summary>
        /// Unicode P/Invoke into mpr.dll. A zero return means success: remoteName then holds the
        /// connection's remote name, and length gives the buffer size in characters.
        /// </summary>
        [DllImport("mpr.dll", EntryPoint = "WNetGetConnection", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern int WNetGetConnection([MarshalAs(UnmanagedType.LPTStr)] string localName,[MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName, ref int length);

        public static string GetUNCPath(LogicalDrive LD, out System.Exception Ex)
        {
            Ex = new System.Exception();
            try
            {
                string path = LD.DeviceID + Path.DirectorySeparatorChar;
                StringBuilder sb = new StringBuilder(512);
                int size = sb.Capacity;
                // look for the {LETTER}: combination ...
                if (path.Length > 2 && path[1] == ':')
                {
                    char c = path[0];
                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                    {
                        int error = WNetGetConnection(path.Substring(0, 2), sb, ref size);
                        if (error == 0)
                        {
                            DirectoryInfo dir = new DirectoryInfo(path);
                            // The part after the root is empty for a bare drive root, so "Z:\"
                            // resolves to just the remote name with trailing whitespace trimmed.
                            string path_ = Path.GetFullPath(path).Substring(Path.GetPathRoot(path).Length);
                            return Path.Combine(sb.ToString().TrimEnd(), path_);
                        }
                    }
                }
                return path;
            }
            catch (Exception excep)
            {
                Ex = excep;
                // The literal "Exception" is the failure signal HardDiskLister tests for.
                return "Exception";
            }
        }
    }
}
