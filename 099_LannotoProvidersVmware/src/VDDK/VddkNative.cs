/*
 * Loads the native vddkcs.dll from a given install folder. It first makes that folder's bin
 * subfolder the process DLL search directory, then loads the library and keeps its handle in a
 * static wrapper whose finalizer frees it. If either step fails, the error is traced and thrown as
 * a Win32Exception carrying the last Win32 error code.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Lannoto.Common.Tracing;

namespace Lannoto.Providers.Vmware.Vddk
{
    /// <summary>
    /// Manages loading native VDDK library
    /// </summary>
    public class VddkNative
    {
        /// <summary>
        /// Ties the native handle to a managed object's lifetime, so the library is freed only when
        /// the finalizer runs after the wrapper becomes unreachable.
        /// </summary>
        private sealed class LibraryUnloader
        {
            private readonly IntPtr handle;

            internal LibraryUnloader(IntPtr handle)
            {
                this.handle = handle;
            }
            ~LibraryUnloader()
            {
                if (handle != IntPtr.Zero)
                {
                    FreeLibrary(handle);
                }
            }
        }

        private static LibraryUnloader unloader;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string dllname);

        [DllImport("kernel32")]
        private static extern void FreeLibrary(IntPtr handle);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string NewDirectory);

        /// <summary>
        /// Load vddk.dll from vddk version provider path
        /// </summary>
        public static void LoadVddkFromPath(string path)
        {
            // Setting the search directory first lets LoadLibrary find vddkcs.dll and the DLLs it
            // depends on in path\bin.
            if (!SetDllDirectory(Path.Combine(path, "bin")))
            {
                Tracer.Error("Failed to find Vddk library", typeof(VddkNative), nameof(LoadVddkFromPath));
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            {
                IntPtr handle = LoadLibrary("vddkcs.dll");
                if (handle == IntPtr.Zero)
                {
                    Tracer.Error("Unable to find the native vddkcs library or one of its dependencies", typeof(VddkNative), nameof(LoadVddkFromPath));
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // The static field keeps the wrapper reachable and the library loaded, while a
                // later call replaces the field and leaves the earlier handle for the finalizer.
                unloader = new LibraryUnloader(handle);
            }
        }
    }
}
