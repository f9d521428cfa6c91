/*
 * Holds the small types describing a running data-transfer process: the process kind and the
 * per-process timing and control state.
 */
namespace Lannoto.Providers.V6DT
{
    using System;
    using System.Runtime.InteropServices.ComTypes;

    internal class ProcessProperties
    {
        /// <summary>
        /// Each kind combines where it runs (Local, Client or Server) with the transfer style
        /// (Simple or Rd) and the operation.
        /// </summary>
        public enum ProcessType
        {
            LocalSimpleBackup,
            LocalSimpleRestore,
            LocalRdBackupFull,
            LocalRdBackupIncremental,
            LocalRdBackupIncrementalCbt,
            LocalRdRestore,
            LocalRdHarnessVerification,
            LocalRdReadOnlySandbox,
            LocalRdFileLevelRestore,
            ClientSimpleBackup,
            ClientSimpleRestore,
            ClientRdBackupFull,
            ClientRdBackupIncremental,
            ClientRdRestore,
            ClientGetSpaceRequired,
            ServerSimpleBackup,
            ServerSimpleRestore,
            ServerRdBackupFull,
            ServerRdBackupIncremental,
            ServerRdRestore
        }

        public class InternalTimestamps
        {
            /// <summary>
            /// A Win32 FILETIME, which counts 100-nanosecond intervals since 1601 in two 32-bit
            /// halves.
            /// </summary>
            public FILETIME ReaderSourceTime { get; set; }
            public DateTime? RestoreLatestTimestamp { get; set; }
        }

        public class Control
        {
            /// <summary>
            /// A shared object for lock statements around descriptor exchange. It is created once
            /// per Control instance.
            /// </summary>
            public object ExchangeDescriptorsLock = new object();

            public bool Abort { get; set; }
            public bool Pause { get; set; }
            /// <summary>
            /// FlrProvider.OpenSession polls this flag to know when the file-level restore pipe is
            /// ready.
            /// </summary>
            public bool PipeRunning { get; set; }
        }
    }
}
