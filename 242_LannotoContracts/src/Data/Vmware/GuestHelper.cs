/*
 * Groups the nested types used for guest operations on virtual machines. These are result codes,
 * the commands for a guest agent and a guest service, the kinds of writers present, and records
 * that pair a VM id with credentials or with a result and its error reasons. GuestHelper has no
 * members of its own, so callers reach these types as GuestHelper.X.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;

namespace Lannoto.Contracts.Data.Vmware
{
    public class GuestHelper
    {
        /// <summary>
        /// Values are implicit, counting from Success = 0 to TimeOut = 16, so inserting or
        /// reordering a member shifts the number of every later one wherever results are stored or
        /// sent as integers.
        /// </summary>
        public enum OperationResult
        {
            Success,
            FallbackSuccessful,
            FallbackSuccessfulNoTruncate,
            LannotoCrashConsistent,
            VmwareCrashConsistent,
            CrashConsistent,
            Failed,
            UnknownError,
            SucceededWithVmTools,
            CompletedWithWriterErrors,
            CompletedWithVmToolsWriterErrors,
            CompletedButWithVmToolsWarnings,
            CrashconsistentFailed,
            TimeZoneMismatch,
            GuestAgentFailure,
            VmwareToolsFailed,
            TimeOut
        }

        public enum GuestAgentOperation
        {
            TestComms, //< TEST COMMUNICATIONS
            RegisterWriter, // REGISTER
            WaitForFreezeComplete, //< WAIT FOR FREEZE COMPLETE  
            ReleaseFreeze, // RELEASE
            DeregisterWriter,
            TakeShadowCopy, //< TAKE SHADOW COPY  
            GetVssDetails, //< GET VSS DETAILS
            BackupSuccess, // BACKUP SUCCESS
            BackupFailed, // BACKUP FAILED
            Quit //< QUIT
        }

        /// <summary>
        /// Numbering is implicit here too, running from CheckUser = 0 to SetKey = 10; the grouping
        /// comments between members do not affect the values.
        /// </summary>
        public enum GuestServiceOperation
        {
            //ALL
            CheckUser, //< CHECK USER  
            CreateUser, //< CREATE USER
            CheckVersion, //< CHECK VERSION

            // START
            StartSession, //< START SESSION
            EndSession, // END SESSION

            // STARTING
            AgentRunning, // Agent Running
            Ping, // PING

            IsOS64bit,

            Quit, //< QUIT
            InitCreate,
            SetKey
        }

        public class GuestCredentials
        {
            public string VmId;
            public UserAccountCredential Credentials;
        }
        
        public enum WritersPresent
        {
            Standard,
            Exchange,
            Sql,
            ExchangeSql,
            None
        }
        
        /// <summary>
        /// Records one VM's outcome, keeping three exception fields apart so each source of error
        /// can be reported alongside Result.
        /// </summary>
        public class OperationDetails
        {
            public OperationResult Result;
            public string VmId;
            public string BackupComponentsDocument;
            // Reasons
            public Exception LannotoError;
            public Exception VmwareToolsError;
            public Exception CrashConsistentException;
        }
    }
}
