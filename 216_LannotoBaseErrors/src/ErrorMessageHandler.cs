/*
 * Maps job operation types to error-message categories, packs lists of ErrorMessage into Base64
 * text and unpacks them, builds an ErrorMessage from an exception, and decides whether an error
 * should reach the UI. The two Base64 methods are inverses: ConvertFromBase64String expects
 * exactly the DataContractSerializer payload that ConvertToBase64String produces.
 * SendUiCallbackMessage reads the shared static list of suppressed codes under a lock on that
 * list, and it checks the HidePopup flag that BuildFromException sets.
 */
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;


namespace Lannoto.Base.Errors
{
    public static class ErrorMessageHandler
    {
        /// <summary>
        /// Key of a failed step in the data transfer process logic and the separator that packs
        /// its parameters after it; ErrorMessage.BuildFromException splits keys starting with
        /// ALTERR_ at this separator.
        /// </summary>
        public const string ErrorParameterSeperator = "|^|";
        /// <summary>
        /// Each key carries the number that ends its constant name, covering 224 through 234;
        /// constants whose names differ only in that suffix still stand for distinct keys.
        /// </summary>
        public const string ERR_PROCESSLOGIC_EndFileBackupRetFail_224 = "ALTERR_PROCESSLOGIC_224";
        public const string ERR_PROCESSLOGIC_PollServerReadyRetFail_225 = "ALTERR_PROCESSLOGIC_225";
        public const string ERR_PROCESSLOGIC_ServerFail_226 = "ALTERR_PROCESSLOGIC_226";
        public const string ERR_PROCESSLOGIC_StartFileBackupRetFail_227 = "ALTERR_PROCESSLOGIC_227";
        public const string ERR_PROCESSLOGIC_FinalizeFileBackupRetFail_228 = "ALTERR_PROCESSLOGIC_228";
        public const string ERR_PROCESSLOGIC_StartFileBackupRetFail_229 = "ALTERR_PROCESSLOGIC_229";
        public const string ERR_PROCESSLOGIC_FinalizeFileBackupRetFail_230 = "ALTERR_PROCESSLOGIC_230";
        public const string ERR_PROCESSLOGIC_StartFileBackupRetFail_231 = "ALTERR_PROCESSLOGIC_231";
        public const string ERR_PROCESSLOGIC_FinalizeFileBackupRetFail_232 = "ALTERR_PROCESSLOGIC_232";
        public const string ERR_PROCESSLOGIC_StartFileRestoreRetFail_233 = "ALTERR_PROCESSLOGIC_233";
        public const string ERR_PROCESSLOGIC_EndFileRestoreRetFail_234 = "ALTERR_PROCESSLOGIC_234";

        /// <summary>
        /// Listed operation types are grouped into categories by stacked case labels, and any value
        /// without a case falls to Default, so SeedToDisk yields BackupError and an unmapped value
        /// yields Default.
        /// </summary>
        public static ErrorMessageOperationType ConvertJobTypeToErrorType(JobType jobType)
        {
            // A missing job type maps to Default, the same as an unlisted operation.
            if (jobType == null)
            {
                return ErrorMessageOperationType.Default;
            }
            switch (jobType.OperationType)
            {
                // Simulated backups and seed-to-disk jobs are reported under the same category as
                // real backups.
                case JobOperationType.Backup:
                case JobOperationType.SimulateBackup:
                case JobOperationType.SeedToDisk:
                    return ErrorMessageOperationType.BackupError;

                // Both restore kinds report under the single restore category.
                case JobOperationType.Restore:
                case JobOperationType.Migrate:
                    return ErrorMessageOperationType.RestoreError;

                case JobOperationType.OffsiteBackup:
                    return ErrorMessageOperationType.OffsiteCopyError;

                case JobOperationType.SecondaryRemoteRestore:
                    return ErrorMessageOperationType.OffsiteRestoreError;

                case JobOperationType.Verification:
                    return ErrorMessageOperationType.VerificationError;

                case JobOperationType.DedupRebuild:
                    return ErrorMessageOperationType.DedupRebuildError;

                case JobOperationType.InstantBoot:
                    return ErrorMessageOperationType.InstantBootError;

                case JobOperationType.SeedImport:
                    return ErrorMessageOperationType.SeedImportError;

                case JobOperationType.BackupLocationOptimization:
                    return ErrorMessageOperationType.RdfOptimizationError;

                case JobOperationType.DiskRestore:
                    return ErrorMessageOperationType.DiskRestoreError;

                case JobOperationType.RetentionCleanup:
                    return ErrorMessageOperationType.RetentionError;

                case JobOperationType.HostDisconnected:
                    return ErrorMessageOperationType.HostDisconnectedError;

                case JobOperationType.ConfigBackup:
                    return ErrorMessageOperationType.ConfigBackupError;

                case JobOperationType.Replication:
                    return ErrorMessageOperationType.ReplicationError;

                case JobOperationType.ReplicationImport:
                    return ErrorMessageOperationType.ReplicationImportError;

                case JobOperationType.AOSConfigBackup:
                    return ErrorMessageOperationType.AOSConfigBackupError;

                default:
                    return ErrorMessageOperationType.Default;
            }
        }

        /// <summary>
        /// Any item whose code is in this list stops the UI callback for the whole error. The field
        /// is public and mutable, and SendUiCallbackMessage locks on this list instance for each
        /// lookup, so that lock only guards against writers that lock the same instance.
        /// </summary>
        public static List<string> ErrorMessageCodesThatDoNotNeedUiCallback =
            new List<string>()
                             {
                                "ALTERR_SPECIAL_BACKUP_CONTROLLER_1000",
                                "ALTERR_BASEBACKUPCONTROLLER_006",
                                "ALTERR_BASEBACKUPCONTROLLER_007",
                                "ALTERR_BASEBACKUPCONTROLLER_008",
                                "ALTERR_BASEBACKUPCONTROLLER_009",
                                "ALTERR_OFFSITEBACKUPCONTROLLER_029",
                                "ALTERR_OFFSITEBACKUPCONTROLLER_031",
                                "ALTERR_BASEBACKUPCONTROLLER_017",
                                "ALTERR_HYPERVBACKUPCONTROLLER_005"
                             };

        /// <summary>
        /// Serializes the whole list as one DataContractSerializer payload and encodes its bytes as
        /// Base64, so the list can travel as plain text.
        /// </summary>
        public static string ConvertToBase64String(List<ErrorMessage> errorMessages)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(List<ErrorMessage>));

                serializer.WriteObject(memoryStream, errorMessages);

                // WriteObject leaves the stream position at the end; without rewinding, Read would
                // copy nothing and the returned string would be empty.
                memoryStream.Seek(0, SeekOrigin.Begin);
                // The buffer is sized from the full stream length, so a single Read call on the
                // MemoryStream fills it.
                byte[] data = new byte[(int)memoryStream.Length];

                memoryStream.Read(data, 0, data.Length);
                return Convert.ToBase64String(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Convert.FromBase64String throws FormatException for text that is not valid Base64 and
        /// ArgumentNullException for null, before any deserializing starts.
        /// </summary>
        public static List<ErrorMessage> ConvertFromBase64String(string errorMessages)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                byte[] data = Convert.FromBase64String(errorMessages);

                memoryStream.Write(data, 0, data.Length);

                // Rewinds after the write so ReadObject starts at the first byte instead of at the
                // end of the payload.
                memoryStream.Seek(0, SeekOrigin.Begin);
                DataContractSerializer contractSerializer = new DataContractSerializer(typeof(List<ErrorMessage>));

                // The cast holds only for payloads serialized as List of ErrorMessage, as
                // ConvertToBase64String writes them.
                return (List<ErrorMessage>)contractSerializer.ReadObject(memoryStream);
            }
        }

        public static ErrorMessage BuildFromException(
            DateTime errorTime,
            Exception ex,
            string jobId = "",
            ErrorMessageOperationType errorMessageOperationType = ErrorMessageOperationType.Default,
            ErrorMessageSeverity severity = ErrorMessageSeverity.Error,
            bool hidePopup = false)
        {
            ErrorMessage singleError = new ErrorMessage();

            // The instance method fills the message from the exception and job id first; the three
            // assignments after it replace any category, severity or popup values it set.
            singleError.BuildFromException(errorTime, ex, jobId);

            singleError.OperationType = errorMessageOperationType;
            singleError.Severity = severity;
            singleError.HidePopup = hidePopup;
            return singleError;
        }

        // check whether the error should be sent to the UI to be displayed
        public static bool SendUiCallbackMessage(ErrorMessage error)
        {
            // A hidden popup suppresses the callback before any item codes are examined.
            if (error.HidePopup)
            {
                return false;
            }
            // One matching item is enough to return false; an error with no items returns true.
            // Example: items with codes "X" and "ALTERR_BASEBACKUPCONTROLLER_006" return false
            // when the second item is checked.
            foreach (var errorMessageItem in error.Items)
            {
                // The lock is taken and released once per item rather than once around the whole
                // loop.
                lock (ErrorMessageCodesThatDoNotNeedUiCallback)
                {
                    if (ErrorMessageCodesThatDoNotNeedUiCallback.Contains(errorMessageItem.ErrorCode))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
