/*
 * Wraps two native DLLs: VssGuestRequester.dll, which runs the backup side of a VSS snapshot, and
 * VssGuestWriter.dll, which controls the guest writer. Requester and Writer turn native int
 * results into managed values, mostly mapping 0 to true and any other value to false. String
 * results come back as pointers to ANSI text and are copied into managed strings. VssCppInterop
 * holds the raw P/Invoke declarations and is private, so callers go through these wrappers.
 */
using System;
using System.Runtime.InteropServices;

namespace Lannoto.Extensions.VmwareGuestHelper
{
    internal static class VssApi
    {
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

            /// <summary>
            /// new Guid throws FormatException for text that is not a GUID. That exception reaches
            /// the caller before any native call is made.
            /// </summary>
            public static bool AddIncludeWriter(string passWriterId)
            {
                var writerId = new Guid(passWriterId);
                // The GUID is passed by ref, so the native side receives a pointer to the 16-byte
                // value.
                return VssCppInterop.RequesterOp.AddIncludeWriter(ref writerId) == 0;
            }

            public static bool IsExchangePresent()
            {
                // Only bit 0x02 of the native result is tested. For example, 3 & 0x02 = 2 gives
                // true, while 1 & 0x02 = 0 gives false.
                return (VssCppInterop.RequesterOp.CheckExchangeSql() & 0x02) > 0;
            }

            public static WriterStatus CheckWriterStatus()
            {
                var status = VssCppInterop.RequesterOp.CheckWriterStatus();

                // Native codes map as -1 to GeneralError, -2 to WriterError, 0 to Healthy and 1 to
                // Wait. Any other value, for example 5, also becomes GeneralError.
                switch (status)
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
                var intPtr = VssCppInterop.RequesterOp.GetWriterMetadata();
                // PtrToStringAnsi copies up to the first null byte and returns null for a null
                // pointer.
                return Marshal.PtrToStringAnsi(intPtr);
            }

            public static string GetFailedWriterNames()
            {
                var intPtr = VssCppInterop.RequesterOp.GetFailedWriterNames();
                return Marshal.PtrToStringAnsi(intPtr);
            }

            public static string GetBackupComponentsDocument()
            {
                var intPtr = VssCppInterop.RequesterOp.GetBackupComponentsDocument();
                return Marshal.PtrToStringAnsi(intPtr);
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
                // The enum is cast to its int position, so VSS_BT_FULL is sent as 1.
                return VssCppInterop.RequesterOp.MakeShadowCopy((int)backupState) == 0;
            }
        }

        /// <summary>
        /// Values run 0 to 6 in declaration order and are sent to the native side as ints, so the
        /// order must not change.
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
        }

        internal static class Writer
        {
            public static bool StartWriter(string folderPath)
            {
                return VssCppInterop.WriterOp.StartWriter(folderPath) == 0;
            }

            public static bool WaitForFreezeActive()
            {
                // 0 means freeze became active. RequestHandler's listener thread blocks in this
                // call.
                return VssCppInterop.WriterOp.WaitForFreezeActive() == 0;
            }

            public static void ReleaseFreeze()
            {
                // The native call returns nothing, so no status is reported.
                VssCppInterop.WriterOp.ReleaseFreeze();
            }

            public static bool StopWriter()
            {
                return VssCppInterop.WriterOp.StopWriter() == 0;
            }

        }

        /// <summary>
        /// These managed values do not match the native codes. CheckWriterStatus does the mapping.
        /// </summary>
        public enum WriterStatus
        {
            GeneralError,
            WriterError,
            Healthy,
            Wait
        }

        private static class VssCppInterop
        {
            internal static class RequesterOp
            {
                /// <summary>
                /// Without a CharSet, DllImport marshals string arguments as ANSI.
                /// </summary>
                [DllImport("VssGuestRequester.dll")]
                internal static extern int Initialise(string folderPath);

                [DllImport("VssGuestRequester.dll")]
                internal static extern int AddSourcePath(string sourcePath);

                [DllImport("VssGuestRequester.dll")]
                internal static extern int AddIncludeWriter(ref Guid writerGuid);

                [DllImport("VssGuestRequester.dll")]
                internal static extern int CheckWriterStatus();

                [DllImport("VssGuestRequester.dll")]
                internal static extern int CheckExchangeSql();

                [DllImport("VssGuestRequester.dll")]
                internal static extern IntPtr GetWriterMetadata();

                [DllImport("VssGuestRequester.dll")]
                internal static extern IntPtr GetBackupComponentsDocument();

                [DllImport("VssGuestRequester.dll")]
                internal static extern IntPtr GetFailedWriterNames();

                [DllImport("VssGuestRequester.dll")]
                internal static extern int PrepareShadowCopy();

                /// <summary>
                /// A bool parameter is marshalled by default as a 4-byte Win32 BOOL, 1 for true and
                /// 0 for false.
                /// </summary>
                [DllImport("VssGuestRequester.dll")]
                internal static extern int CompleteBackup(bool success);

                [DllImport("VssGuestRequester.dll")]
                internal static extern int MakeShadowCopy(int backupState);
            }

            internal static class WriterOp
            {
                [DllImport("VssGuestWriter.dll")]
                internal static extern int StartWriter(string folderPath);

                [DllImport("VssGuestWriter.dll")]
                internal static extern int WaitForFreezeActive();

                /// <summary>
                /// Declared void to match the wrapper, which reports nothing.
                /// </summary>
                [DllImport("VssGuestWriter.dll")]
                internal static extern void ReleaseFreeze();

                [DllImport("VssGuestWriter.dll")]
                internal static extern int StopWriter();
            }
        }
    }
}
