using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Lannoto.Providers.HyperV.HyperVConfigParser
{
    /// <summary>
    /// Reads where a file or folder that is a symbolic link or junction points to. Target is null
    /// when the path is not a reparse point or is one of another kind.
    /// </summary>
    public class ReparsePoint
    {
        private const uint FsctlGetReparsePoint = 0x000900A8;
        private const uint IoReparseTagMountPoint = 0xA0000003;
        private const uint IoReparseTagSymlink = 0xA000000C;
        private const uint FileFlagBackupSemantics = 0x02000000;
        private const uint FileFlagOpenReparsePoint = 0x00200000;
        private const uint OpenExisting = 3;
        private const uint FileShareReadWriteDelete = 7;
        private const int MaximumReparseDataBufferSize = 16 * 1024;

        public ReparsePoint(string path)
        {
            Path = path;
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
            {
                return;
            }

            Target = ReadTarget(path);
        }

        public string Path { get; }

        public string Target { get; }

        private static string ReadTarget(string path)
        {
            using (SafeFileHandle handle = CreateFile(path, 0, FileShareReadWriteDelete, IntPtr.Zero, OpenExisting,
                       FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var buffer = new byte[MaximumReparseDataBufferSize];
                if (!DeviceIoControl(handle, FsctlGetReparsePoint, IntPtr.Zero, 0, buffer, buffer.Length, out int returned, IntPtr.Zero))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // REPARSE_DATA_BUFFER: tag, data length, reserved, then the substitute and print
                // name offsets and lengths; a symbolic link has four more bytes of flags before
                // its path buffer.
                uint tag = BitConverter.ToUInt32(buffer, 0);
                int pathBuffer;
                if (tag == IoReparseTagMountPoint)
                {
                    pathBuffer = 16;
                }
                else if (tag == IoReparseTagSymlink)
                {
                    pathBuffer = 20;
                }
                else
                {
                    return null;
                }

                int printOffset = BitConverter.ToUInt16(buffer, 12);
                int printLength = BitConverter.ToUInt16(buffer, 14);
                string target = Encoding.Unicode.GetString(buffer, pathBuffer + printOffset, printLength);
                if (target.Length == 0)
                {
                    int substituteOffset = BitConverter.ToUInt16(buffer, 8);
                    int substituteLength = BitConverter.ToUInt16(buffer, 10);
                    target = Encoding.Unicode.GetString(buffer, pathBuffer + substituteOffset, substituteLength);
                    if (target.StartsWith(@"\??\", StringComparison.Ordinal))
                    {
                        target = target.Substring(4);
                    }
                }

                return target;
            }
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, IntPtr inBuffer, int inBufferSize,
            [Out] byte[] outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);
    }
}
