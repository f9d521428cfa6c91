using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;


namespace Lannoto.WindowsAgent.Providers.NTFSParser
{   
    /// <summary>
    /// Class wraps all opration with output stream and file
    /// </summary>
    [DesignerCategory("")]
    public class OutputStreamHelper
    {
        /// <summary>
        /// Wrapper
        /// </summary>
        internal class MySafeFileHandle : SafeHandleMinusOneIsInvalid
        {
            private MySafeFileHandle()
              : base(true)
            {
            }
            /// <summary>
            /// Called by the SafeHandle machinery once; CloseHandle returns nonzero on success.
            /// </summary>
            protected override bool ReleaseHandle()
            {
                return NativeMethods.CloseHandle(this.handle) != 0;
            }
        }

        /// <summary>
        /// Sets write access on stream
        /// </summary>
        private const uint GENERIC_WRITE = 0x40000000;

        /// <summary>
        /// Sets the flag for filestuff
        /// </summary>
        private const uint CREATE_ALWAYS = 0x00000002;

        /// <summary>
        /// Instance of object thar holds stream
        /// </summary>
        private MySafeFileHandle _handle = null;

        /// <summary>
        /// Gets value of output file stream last error
        /// </summary>
        private uint _lastWin32Error;


        /// <summary>
        /// Is it true the object throwes an error
        /// </summary>
        private bool _isError;

        /// <summary>
        /// Pointer of the internal buffer that righes to file
        /// </summary>
        private unsafe byte* _buffer;

        /// <summary>
        /// Internal buffers size
        /// </summary>
        private uint _bufSize;

        /// <summary>
        /// Local pointer to buffer
        /// </summary>
        private unsafe byte* _bufPointer;

        /// <summary>
        /// Free space
        /// </summary>
        private uint _bufAvail;

        /// <summary>
        /// Constructor OutputStreamHelper
        /// </summary>
        public unsafe OutputStreamHelper()
        {
            _isError = false;
            _lastWin32Error = 0;
            _buffer = null;
        }

        /// <summary>
        /// Creates output stream
        /// </summary>
        /// <param name="filename"> Destination directory </param>
        /// <param name="attributes"> Attributes that set for output file </param>
        /// <param name="bufSize"> Buffer size that object is using </param>
        /// <returns> Creation status </returns>
        public unsafe bool CreateFileStream(string filename, uint attributes = 0x80, uint bufSize = 1024 * 1024)
        {
            // Flushes and releases any earlier file and buffer first, so one instance can be
            // reused for several files in turn.
            Close();

            _bufSize = bufSize;
            _bufAvail = bufSize;
            _isError = false;
            // The buffer is allocated before the open is tried, so it exists even when CreateFile
            // fails; Close frees it either way.
            _buffer = (byte*)Marshal.AllocHGlobal((IntPtr)(long)bufSize);
            _bufPointer = _buffer;
            _handle = NativeMethods.CreateFile(filename, GENERIC_WRITE, 0, IntPtr.Zero, CREATE_ALWAYS, attributes, IntPtr.Zero);
            // Read at once after CreateFile, before any other call can overwrite the thread's last
            // error; kept even when the handle is valid.
            _lastWin32Error = (uint)Marshal.GetLastWin32Error();

            if (_handle.IsInvalid)
                return false;

            return true;
        }
        
        /// <summary>
        /// Closes the output stream
        /// </summary>
        public unsafe void Close()
        {
            // Does nothing until CreateFileStream has run once; a buffer allocated for a failed
            // open is freed here without a flush.
            if (_handle != null)
            {
                // _buffer is set to null after freeing, so a second Close does not free it again
                // or flush.
                if (_buffer != null)
                {
                    if (_handle.IsInvalid == false)
                        FlushBuffer();
                    Marshal.FreeHGlobal((IntPtr)_buffer);
                    _buffer = null;
                }

                if (_handle.IsInvalid == false)
                    _handle.Close();
            }
        }

        /// <summary>
        /// Flushes all pending data on ouput file stream and raises the internal error status of object
        /// </summary>
        public unsafe void FlushBuffer()
        {
            // Nothing is written when the buffer is empty (_bufAvail equals _bufSize), so repeated
            // flushes are harmless.
            if (_handle != null && _bufAvail != _bufSize)
            {
                // Once an error is set, pending data is dropped rather than written, but the
                // buffer is still reset below so writers can keep going.
                if (_isError == false)
                {
                    uint i;
                    uint written = (uint)_bufSize - _bufAvail;
                    if (UnsafeNativeMethods.WriteFile(_handle, _buffer, written, out i, null) != 0)
                    {
                        // A successful call that wrote fewer bytes than asked still counts as an
                        // error; _lastWin32Error is left unchanged in that case.
                        if (written != i)
                            _isError = true;
                    }
                    else
                    {
                        _lastWin32Error = (uint)Marshal.GetLastWin32Error();
                        _isError = true;
                    }
                }
                // Reset happens whether or not the write succeeded, so a failed flush discards the
                // buffered bytes.
                _bufAvail = _bufSize;
                _bufPointer = _buffer;
            }
        }

        /// <summary>
        /// Gets current error status
        /// </summary>
        /// <returns> It is true if object has error </returns>
        public bool IsError()
        {
            return _isError;
        }

        /// <summary>
        /// Writes currently written data count from buffer into the stream
        /// </summary>
        /// <param name="buf"> Data that will be written </param>
        /// <param name="bytesToWrite"> Data that currently stored in memory </param>
        public unsafe void WriteData(Byte* buf, UInt64 bytesToWrite)
        {
            UInt64 toWrite = bytesToWrite;
            Byte* p = buf;
            
            while (toWrite > 0)
            {
                // Flushes only when the buffer is completely full, so a value can be split across
                // two WriteFile calls.
                if (_bufAvail == 0)
                {
                    FlushBuffer();
                    // After a failed flush the rest of the input is skipped; bytes written in
                    // later calls are buffered and then discarded on flush.
                    if (_isError)
                        break;
                }

                uint c;
                // Copies at most the free space; e.g. with 4096 bytes free and 10000 to write, the
                // chunks are 4096, 4096 and 1808.
                if (toWrite > _bufAvail)
                    c = _bufAvail;
                else
                    c = (uint)toWrite;
                
                UnsafeNativeMethods.RtlMoveMemory((IntPtr)_bufPointer, (IntPtr)p, (UIntPtr)c);

                _bufPointer += c;
                _bufAvail -= c;
                p += c;
                toWrite -= c;
            }
        }

        /// <summary>
        /// Writes UInt32 type to output file stream
        /// </summary>
        /// <param name="dwordValue"> UInt32 to write </param>
        public unsafe void WriteDWORD(uint dwordValue)
        {
            // Bytes go out in the machine's memory order, little-endian on x86 and x64 Windows.
            WriteData((byte*)&dwordValue, 4);
        }

        /// <summary>
        /// Writes UInt64 type to output file stream
        /// </summary>
        /// <param name="qwordValue"> UInt64 to write </param>
        public unsafe void WriteQWORD(UInt64 qwordValue)
        {
            WriteData((byte*)&qwordValue, 8);
        }

        /// <summary>
        /// Writes UInt16 type to output file stream
        /// </summary>
        /// <param name="wordValue"> UInt16 to write </param>
        public unsafe void WriteWORD(UInt16 wordValue)
        {
            WriteData((byte*)&wordValue, 2);
        }

        /// <summary>
        /// Writes platform depentend UInt type to output stream
        /// </summary>
        /// <param name="uintptrValue"></param>
        public void WriteUINTPTR(UInt64 uintptrValue)
        {
            // Always writes 8 bytes, whatever the process bitness.
            WriteQWORD(uintptrValue);
        }

        /// <summary>
        /// Writes byte into stream
        /// </summary>
        /// <param name="byteValue"> Byte to write </param>
        public unsafe void WriteBYTE(Byte byteValue)
        {
            WriteData(&byteValue, 1);
        }

        /// <summary>
        /// Gets last win32 system error
        /// </summary>
        /// <returns> Windows error code </returns>
        public uint GetLastWin32Error()
        {
            return _lastWin32Error;
        }

        internal static class NativeMethods
        {
            /// <summary>
            /// CREATE_ALWAYS truncates an existing file; share mode 0 keeps other opens out until
            /// the handle is closed.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern MySafeFileHandle CreateFile(
                        string lpFileName,
                        uint dwDesiredAccess,
                        uint dwShareMode,
                        IntPtr lpSecurityAttributes,
                        uint dwCreationDisposition,
                        uint dwFlagsAndAttributes,
                        IntPtr hTemplateFile);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern int CloseHandle(IntPtr handle);
        }

        internal static unsafe class UnsafeNativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern uint WriteFile(
                        MySafeFileHandle hFile,
                        Byte* lpBuffer,
                        uint nNumberOfBytesToWrite,
                        out uint lpNumberOfBytesWritten,
                        NativeOverlapped* lpOverlapped);
            
            /// <summary>
            /// No SetLastError, so a copy leaves _lastWin32Error alone.
            /// </summary>
            [DllImport("kernel32.dll")]
            internal static extern void RtlMoveMemory(IntPtr Destination, IntPtr Source, UIntPtr Length);
        }
    }
}
