using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;

namespace Lannoto.WindowsAgent.Providers.NTFSParser
{
    /// <summary>
    /// A helper class to read from a stream, most probably a file
    /// </summary>
	[System.ComponentModel.DesignerCategory("")]
    public class InputStreamHelper
    {
        private const UInt32 GENERIC_READ = 0x80000000;

        private const UInt32 OPEN_EXISTING = 3;

        private const UInt32 FILE_SHARE_READ = 0x1;

        private const UInt32 FILE_SHARE_WRITE = 0x2;

        /// <summary>
        /// The file to be read from
        /// </summary>
        private MySafeFileHandle _handle;

        /// <summary>
        /// Last Win32 error
        /// </summary>
        private uint _lastError;

        /// <summary>
        /// On error, set to true
        /// </summary>
        private bool _isError;

        /// <summary>
        /// The buffer pointer
        /// </summary>
        private unsafe byte* _buf;

        /// <summary>
        /// Size of buffer in bytes
        /// </summary>
        private uint _bufSize;

        /// <summary>
        /// Internal buffer pointer, after it has been loaded, in bytes
        /// </summary>
        private unsafe byte* _bufPointer;

        /// <summary>
        /// Bytes not yet read, from the buffer, but loaded into the buffer
        /// </summary>
        private uint _bufAvail;

        /// <summary>
        /// Create the class
        /// </summary>
        public unsafe InputStreamHelper()
        {
            _isError = false;
            _lastError = 0;
            _buf = null;
        }

        /// <summary>
        /// Open a file for reading
        /// </summary>
        /// <param name="filename">The filename of the file to be read</param>
        /// <param name="bufSize">Size of internal buffer in bytes</param>
        /// <returns>True if we could open it</returns>
        public unsafe bool Open(string filename, uint bufSize = 1024 * 1024)
        {
            // Reopening releases the previous buffer and handle first.
            Close();

            _bufSize = bufSize;
            _bufAvail = 0;
            _isError = false;

            // The buffer is allocated even when the open then fails; Close frees it.
            _buf = (byte*)Marshal.AllocHGlobal((IntPtr)(long)bufSize);
            _bufPointer = _buf;

            _handle = NativeMethods.CreateFile(filename,
                  GENERIC_READ, // Access Mode
                  FILE_SHARE_READ | FILE_SHARE_WRITE, // Share Mode
                  IntPtr.Zero,
                  OPEN_EXISTING, // Always open existing, will fail otherwise
                  0, // No Special Attributes
                  IntPtr.Zero);

            // This is read right after CreateFile, before any other call that could overwrite the
            // thread's last error.
            _lastError = (uint)Marshal.GetLastWin32Error();

            if(_handle.IsInvalid)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Close the opened file, freeing all resources
        /// </summary>
        public unsafe void Close()
        {
            if(_buf != null)
            {
                Marshal.FreeHGlobal((IntPtr)_buf);
                _buf = null;
            }

            // The handle is not set to null, so a second Close sees an already closed handle.
            if(_handle != null && !_handle.IsInvalid)
            {
                _handle.Close();
            }
        }

        /// <summary>
        /// Do some data streams return an error? If so, return true
        /// </summary>
        /// <returns>True if there are errors on any input/output stream</returns>
        public bool IsError()
        {
            return _isError;
        }

        /// <summary>
        /// Read binary data; after an error or at the end of the file, zeros are returned
        /// </summary>
        /// <param name="buf">Data to be read is in here</param>
        /// <param name="bytesToRead">How many bytes to read, in total</param>
        public unsafe void ReadData(byte* buf, ulong bytesToRead)
        {
            if(_handle != null)
            {
                ulong inBytes = bytesToRead;
                byte* moveBuf = buf;
                // Once an error or the end of the file is hit, every further read yields zeros
                // rather than failing; the caller must check IsError.
                while(inBytes > 0)
                {
                    // Check if we have to read more
                    if(_bufAvail == 0)
                    {
                        uint bytesRead;
                        if(!_isError)
                        {
                            // The whole buffer is refilled at once, so a short read at the end is
                            // padded with zeros below.
                            uint result = UnsafeNativeMethods.ReadFile(_handle, _buf, _bufSize, out bytesRead, null);
                            if(result != 0)
                            {
                                // ReadFile returns success with zero bytes at the end of the file,
                                // so this case counts as an error too.
                                if(bytesRead == 0)
                                    _isError = true; // bytes read can be 0 without the result being 0, this happens on EOF
                            }
                            else
                            {
                                _lastError = (uint)Marshal.GetLastWin32Error();
                                bytesRead = 0;
                                _isError = true;
                            }
                        }
                        else
                        {
                            bytesRead = 0;
                        }
                        // The zero padding is served as real data; this is how reads past the end
                        // return zeros.
                        for(uint i = bytesRead; i < _bufSize; ++i)
                            *(sbyte*)(_buf + i) = 0; // Set unused buffer to 0
                        // The full buffer size is marked as available, padding included, so the
                        // loop always ends even with no data.
                        _bufAvail = _bufSize;
                        _bufPointer = _buf;
                    }

                    uint currentBytes;
                    // Copies are capped at the bytes left in the buffer, so large reads span
                    // several refills.
                    if(inBytes > _bufAvail)
                        currentBytes = _bufAvail;
                    else
                        currentBytes = (uint)inBytes;

                    UnsafeNativeMethods.RtlMoveMemory((IntPtr)moveBuf, (IntPtr)_bufPointer, (UIntPtr)currentBytes);

                    inBytes -= currentBytes;
                    moveBuf += currentBytes;

                    _bufPointer += currentBytes;
                    _bufAvail -= currentBytes;
                }
            }
        }

        /// <summary>
        /// Read a 32 bit uint value raw from disk
        /// </summary>
        /// <returns>Raw read value, can be fake</returns>
        public unsafe uint ReadDWORD()
        {
            uint valueData;
            ReadData((byte*)&valueData, sizeof(uint));
            return valueData;
        }

        /// <summary>
        /// Read a 64 bit ulong value raw from disk
        /// </summary>
        /// <returns>Raw read value, can be fake</returns>
        public unsafe ulong ReadQWORD()
        {
            ulong valueData;
            ReadData((byte*)&valueData, sizeof(ulong));
            return valueData;
        }

        /// <summary>
        /// Read a 64 bit ulong value raw from disk
        /// </summary>
        /// <returns>Raw read value, can be fake</returns>
        public ulong ReadUINTPTR()
        {
            // Pointer-sized values are always stored as 64 bits, so files stay the same across
            // 32-bit and 64-bit processes.
            return ReadQWORD();
        }

        /// <summary>
        /// Read a 8 bit byte value raw from disk
        /// </summary>
        /// <returns>Raw read value, can be fake</returns>
        public unsafe byte ReadBYTE()
        {
            byte valueData;
            ReadData(&valueData, sizeof(byte));
            return valueData;
        }

        /// <summary>
        /// Return the win32 error code as reported by the last system call
        /// </summary>
        /// <returns>The last win32 error code</returns>
        public uint GetLastWin32Error()
        {
            return _lastError;
        }

        /// <summary>
        /// A class used internally for safe file handles
        /// </summary>
        internal class MySafeFileHandle : SafeHandleMinusOneIsInvalid
        {
            private MySafeFileHandle() : base(true)
            {
            }

            protected override bool ReleaseHandle()
            {
                // CloseHandle returns nonzero on success, which becomes the bool the SafeHandle
                // release expects.
                return NativeMethods.CloseHandle(handle) != 0;
            }
        }

        /// <summary>
        /// A class containing P/Invoke declarations from the Win32 API
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            internal static extern MySafeFileHandle CreateFile([MarshalAs(UnmanagedType.LPTStr)] string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern int CloseHandle(IntPtr handle);
        }

        /// <summary>
        /// A class containing unsafe or non cpu architecture friendly, but faster P/Invoke declarations from the Win32 API
        /// </summary>
        internal static class UnsafeNativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            internal unsafe static extern uint ReadFile(MySafeFileHandle hFile, byte* lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, NativeOverlapped* lpOverlapped);

            [DllImport("kernel32.dll")]
            internal static extern void RtlMoveMemory(IntPtr Destination, IntPtr Source, UIntPtr Length);
        }
    }
}
