#region Using_Directives

using System.Linq;
using System;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.Queues;

#endregion

namespace Lannoto.Providers.V6DT.Pipes
{
	/// <summary>
	///     Class PipeProperties. This class describes the types of V6 compatible pipes 
    ///     that can be created.
    ///     
    ///     A V6 pipe is a data structure that contains a list of pipe coded named 'filters' which peform 
    ///     operations on the byte blocks that move along the pipe.
    ///     
	///     <para />Type: Internal
	/// </summary>
	internal class PipeProperties
	{
		#region Public Enumerations

		/// <summary>
		///     Enum PipeType. The pipe type.
		/// </summary>
		public enum PipeType
		{
			/// <summary>Local simple backup</summary>
			LocalSimpleBackup,
			/// <summary>Local simple restore</summary>
			LocalSimpleRestore,
			/// <summary>Local raw disk backup full</summary>
			LocalRdBackupFullFromShadow,
            /// <summary>Local raw disk based server side restore from recovery appliance</summary>
            LocalRdBackupFullFromStream,
            /// <summary>Local raw disk local cbt detect</summary>
            LocalRdBackupIncrementalScanFile,
            /// <summary>Local raw disk local cbt detect for RBT</summary>
            LocalRdBackupIncrementalScanStream,
            /// <summary>Local raw disk calculate delta for V6</summary>
            LocalRdBackupIncrementalDelta,
            /// <summary>Local raw disk incremental file based absorb</summary>
			LocalRdBackupIncrementalAbsorbFile,
			/// <summary>Local raw disk incremental server side absorb to recovery appliance</summary>
			LocalRdBackupIncrementalAbsorbStream,
            /// <summary>Local raw disk incremental file based absorb from local CBT to local file</summary>
            LocalRdBackupIncrementalAbsorbCbtFile,
            /// <summary>Local raw disk incremental file based absorb from local CBT to recovery appliance server</summary>
            LocalRdBackupIncrementalAbsorbCbtStream,
            /// <summary>Local raw disk restore to disk</summary>
            LocalRdRestoreDisk,
            /// <summary>Local raw disk file based restore or absorb to RBT</summary>
            LocalRdRestoreStream,
            /// <summary>Local raw disk full verification read only</summary>
            LocalRdHarnessVerificationFull,
            /// <summary>Local raw disk stream version verification read only</summary>
            LocalRdHarnessVerificationVersion,
            /// <summary>Local raw disk read only sandbox</summary>
            LocalRdReadOnlySandbox,
            /// <summary>Local raw disk file level restore</summary>
            LocalRdFileLevelRestore,
            /// <summary>Client simple backup to RBT</summary>
            ClientSimpleBackup,
			/// <summary>Client simple restore to RBT</summary>
			ClientSimpleRestore,
			/// <summary>Client raw disk backup full to RBT</summary>
			ClientRdBackupFull,
			/// <summary>Client raw disk backup incremental to RBT (dump)</summary>
			ClientRdBackupIncrementalDump,
			/// <summary>Client raw disk restore disk to RBT</summary>
			ClientRdRestoreDisk,
			/// <summary>Client raw disk restore stream to RBT</summary>
			ClientRdRestoreStream,
			/// <summary>Server simple backup</summary>
			ServerSimpleBackup,
			/// <summary>Server simple restore</summary>
			ServerSimpleRestore,
			/// <summary>Server raw disk backup full</summary>
			ServerRdBackupFull,
			/// <summary>Server raw disk backup incremental (dump)</summary>
			ServerRdBackupIncrementalDump,
			/// <summary>Local Server raw disk backup incremental (delta)</summary>
			ServerRdBackupIncrementalDelta,
			/// <summary>Server raw disk backup incremental (absorb)</summary>
			ServerRdBackupIncrementalAbsorb,
			/// <summary>Server raw disk restore</summary>
			ServerRdRestore
		}

        #endregion
    }
}
