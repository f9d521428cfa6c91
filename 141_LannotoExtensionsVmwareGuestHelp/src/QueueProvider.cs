using System;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Lannoto.Extensions.VmwareGuestHelper
{
    /// <summary>
    /// Appends the guest helper's log lines to the open log file, one write at a time, written from
    /// its caller (GuestLogProvider).
    /// </summary>
    internal class QueueProvider : IDisposable
    {
        private readonly FileStream stream;
        private readonly object writeLock = new object();

        public QueueProvider(SafeFileHandle fileHandle, string fileName)
        {
            stream = new FileStream(fileHandle, FileAccess.ReadWrite);
            stream.Seek(0, SeekOrigin.End);
        }

        public static string GetLogTimestamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ");

        public void Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            lock (writeLock)
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        // The handle belongs to GuestLogProvider, which closes it after this.
        public void Dispose() => stream.Flush();
    }
}
