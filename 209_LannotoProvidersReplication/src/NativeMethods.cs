/*
 * Sets or clears the read-only attribute of a file through the Win32 GetFileAttributesW and
 * SetFileAttributesW calls. Each public method reads the current attributes first, changes only
 * the read-only bit, writes back only when that bit must change, and turns a Win32 failure into a
 * Win32Exception carrying the error code and system message.
 */
namespace Lannoto.Providers.Replication
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        /// <summary>
        /// GetFileAttributesW returns this all-ones value when it fails.
        /// </summary>
        private const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;
        private const uint FILE_ATTRIBUTE_READONLY = 0x00000001;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after each call.
        /// </summary>
        [DllImport("Kernel32.DLL", EntryPoint = "GetFileAttributesW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern uint GetFileAttributes(
           string lpFileName);

        [DllImport("Kernel32.DLL", EntryPoint = "SetFileAttributesW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern uint SetFileAttributes(
           string lpFileName,
           uint attributes);

        public static void SetReadonlyFileAttribute(
            string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            // The \\?\ prefix turns off Win32 path normalization and lifts the MAX_PATH limit, so
            // filePath must already be absolute; the unprefixed path is kept for error messages.
            var longPath = "\\\\?\\" + filePath;
            var attributes = GetFileAttributes(longPath);
            if (attributes == INVALID_FILE_ATTRIBUTES)
            {
                var err = Marshal.GetLastWin32Error();
                // The message shows the code as eight hex digits, e.g. error 2 as 0x00000002,
                // followed by the system text.
                throw new Win32Exception(
                    err, string.Format("could not get attributes for file {0} - 0x{1:X8} {2}", filePath, err, new Win32Exception(err).Message));
            }

            var isSet = (attributes & FILE_ATTRIBUTE_READONLY) != 0;
            // When the bit is already set nothing is written, so repeated calls leave the file
            // unchanged.
            if (!isSet)
            {
                // OR keeps every other attribute bit, e.g. 0x20 becomes 0x21.
                var newAttributes = attributes | FILE_ATTRIBUTE_READONLY;
                uint ret = SetFileAttributes(longPath, newAttributes);
                // SetFileAttributesW returns zero on failure.
                if (ret == 0)
                {
                    var err = Marshal.GetLastWin32Error();
                    throw new Win32Exception(
                        err, string.Format("could not set attributes for file {0} - 0x{1:X8} {2}", filePath, err, new Win32Exception(err).Message));
                }
            }
        }

        public static void ClearReadonlyFileAttribute(
            string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            var longPath = "\\\\?\\" + filePath;
            var attributes = GetFileAttributes(longPath);
            if (attributes == INVALID_FILE_ATTRIBUTES)
            {
                var err = Marshal.GetLastWin32Error();
                throw new Win32Exception(
                    err, string.Format("could not get attributes for file {0} - 0x{1:X8} {2}", filePath, err, new Win32Exception(err).Message));
            }

            var isSet = (attributes & FILE_ATTRIBUTE_READONLY) != 0;
            if (isSet)
            {
                // AND with the complement clears only bit 0, e.g. 0x21 becomes 0x20.
                var newAttributes = attributes & ~FILE_ATTRIBUTE_READONLY;
                uint ret = SetFileAttributes(longPath, newAttributes);
                if (ret == 0)
                {
                    var err = Marshal.GetLastWin32Error();
                    throw new Win32Exception(
                        err, string.Format("could not set attributes for file {0} - 0x{1:X8} {2}", filePath, err, new Win32Exception(err).Message));
                }
            }
        }
    }
}
