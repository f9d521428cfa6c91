/*
 * Wraps the native requester and writer libraries through P/Invoke and turns their integer codes
 * into bools, enums and strings. Each bool wrapper except IsExchangePresent maps a 0 return to
 * true. String results come back as pointers to ANSI text and are copied into managed strings.
 * RequestHandler drives the Requester side to build the shadow copy and the Writer side to wait
 * for and release the freeze.
 */
using System;
using System.Runtime.InteropServices;

namespace Lannoto.Extensions.VmwareGuestHelper
{
    internal static class VssApi
    {
        private static class VssCppInterop
        {
            internal static class RequesterOp
            {
                [DllImport(@"Lannoto.VssGuestRequester.dll")]
                internal static extern int Initialise([MarshalAs(UnmanagedType.LPStr)]string folderPath);

                [DllImport(@"Lannoto.VssGuestRequester.dll")]
                internal static extern int AddSourcePath([MarshalAs(UnmanagedType.LPStr)]string sourcePath);

                [DllImport(@"Lannoto.VssGuestRequester.dll")]
                internal static extern int AddIncludeWriter(ref Guid writerGuid);

                [DllImport(@"Lannoto.VssGuestRequester.dll")]
                internal static extern int CheckWriterStatus();

                [DllImport(@"Lannoto.VssGuestRequester.dll")]
                internal static extern int CheckExchangeSql();

                [DllImport(@"Lannoto.VssGuestRequester.dll")]
                internal static extern IntPtr GetWriterMetadata();

                [DllImport(@"Lannoto.VssGuestRequester.dll")]
                internal static extern IntPtr GetBackupComponentsDocument();

                [DllImport(@"Lannoto.VssGuestRequester.dll")]
                internal static extern IntPtr GetFailedWriterNames();

                [DllImport(@"Lannoto.VssGuestRequester.dll")]
                internal static extern int PrepareShadowCopy();

                /// <summary>
                /// With default marshalling, the bool is passed as a 4-byte Win32 BOOL.
                /// </summary>
                [DllImport(@"Lannoto.VssGuestRequester.dll")]
                internal static extern int CompleteBackup(bool success);

                [DllImport(@"Lannoto.VssGuestRequester.dll")]
                internal static extern int MakeShadowCopy(int backupState);
            }

            internal static class WriterOp
            {
                [DllImport(@"Lannoto.VssGuestWriter.dll")]
                internal static extern int StartWriter([MarshalAs(UnmanagedType.LPStr)]string folderPath);

                [DllImport(@"Lannoto.VssGuestWriter.dll")]
                internal static extern int WaitForFreezeActive();

                [DllImport(@"Lannoto.VssGuestWriter.dll")]
                internal static extern void ReleaseFreeze();

                [DllImport(@"Lannoto.VssGuestWriter.dll")]
                internal static extern int StopWriter();
            }
        }

        internal static class Requester
        {
            public static bool InitialiseRequester(string folderPath)
            {
                return VssCppInterop.RequesterOp.Initialise(folderPath) == 0;
            }

            public static bool AddSourcePath(string sourcePath)
            {
                return VssCppInterop.RequesterOp.AddSourcePath(sourcePath) == 0;
            }

            public static bool AddIncludeWriter(string passWriterId)
            {
                // new Guid throws FormatException for text that is not a GUID; the override reader
                // in RequestHandler catches it and stops reading.
                Guid writerGuid = new Guid(passWriterId);
                return VssCppInterop.RequesterOp.AddIncludeWriter(ref writerGuid) == 0;
            }

            public static bool IsExchangePresent()
            {
                var result = VssCppInterop.RequesterOp.CheckExchangeSql();
                // Only bit 0x02 is tested: a result of 3 gives true, and 1 gives false.
                return (result & 0x02) > 0;
            }

            public static WriterStatus CheckWriterStatus()
            {
                var statusCode = VssCppInterop.RequesterOp.CheckWriterStatus();
                // Any code other than -2, 0 and 1 counts as a general error, the same as -1.
                switch (statusCode)
                {
                    case -1:
                        return WriterStatus.GeneralError;
                    case -2:
                        return WriterStatus.WriterError;
                    case 0:
                        return WriterStatus.Healthy;
                    case 1:
                        return WriterStatus.Wait;
                    default:
                        return WriterStatus.GeneralError;
                }
            }

            public static string GetWriterMetadata()
            {
                IntPtr ptr = VssCppInterop.RequesterOp.GetWriterMetadata();
                // A zero pointer gives null, not an empty string.
                return Marshal.PtrToStringAnsi(ptr);
            }

            public static string GetFailedWriterNames()
            {
                IntPtr ptr = VssCppInterop.RequesterOp.GetFailedWriterNames();
                return Marshal.PtrToStringAnsi(ptr);
            }

            public static string GetBackupComponentsDocument()
            {
                IntPtr ptr = VssCppInterop.RequesterOp.GetBackupComponentsDocument();
                return Marshal.PtrToStringAnsi(ptr);
            }

            public static bool PrepareShadow()
            {
                return VssCppInterop.RequesterOp.PrepareShadowCopy() == 0;
            }

            public static bool CompleteBackup(bool success)
            {
                return VssCppInterop.RequesterOp.CompleteBackup(success) == 0;
            }

            public static bool MakeShadow(VssBackupType backupState)
            {
                // The enum ordinal is passed unchanged, so the declaration order below matters;
                // VSS_BT_FULL is 1.
                return VssCppInterop.RequesterOp.MakeShadowCopy((int)backupState) == 0;
            }
        }

        internal static class Writer
        {
            public static bool StartWriter(string folderPath)
            {
                return VssCppInterop.WriterOp.StartWriter(folderPath) == 0;
            }

            public static bool WaitForFreezeActive()
            {
                return VssCppInterop.WriterOp.WaitForFreezeActive() == 0;
            }

            public static void ReleaseFreeze()
            {
                VssCppInterop.WriterOp.ReleaseFreeze();
            }

            public static bool StopWriter()
            {
                return VssCppInterop.WriterOp.StopWriter() == 0;
            }
        }

        /// <summary>
        /// The declared order has no numeric link to the native codes, because CheckWriterStatus
        /// maps them explicitly.
        /// </summary>
        public enum WriterStatus
        {
            GeneralError,
            WriterError,
            Healthy,
            Wait
        }

        /// <summary>
        /// The order follows the standard VSS backup type numbering that MakeShadow passes through,
        /// from VSS_BT_UNDEFINED at 0 to VSS_BT_OTHER at 6.
        /// </summary>
        public enum VssBackupType
        {
            VSS_BT_UNDEFINED,
            VSS_BT_FULL,
            VSS_BT_INCREMENTAL,
            VSS_BT_DIFFERENTIAL,
            VSS_BT_LOG,
            VSS_BT_COPY,
            VSS_BT_OTHER
        };
    }

    /// <summary>
    /// LOCAL_DISK, ordinal 3, is the only type that RequestHandler adds to the snapshot and
    /// flushes.
    /// </summary>
    public enum GuestDriveType
    {
        UNKNOWN,
        NO_ROOT,
        REMOVABLE_DISK,
        LOCAL_DISK,
        NETWORK_DRIVE,
        CD_ROM,
        RAM_DISK,
    }
}
