/*
 * Turns the result and operation-type strings of a notification into words for the e-mail subject.
 * Each string is parsed case-insensitively into its enum, and the input text is returned as it is
 * when it does not parse.
 */
using System;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.Notifications
{
    /// <summary>
    /// Words for the e-mail subject, from the result and operation names a notification carries.
    /// </summary>
    public static class Constants
    {
        public static string OperationResultToEmailSubejct(string operationResult)
        {
            // A null or unparsable string is returned unchanged; for example,
            // "successwithwarnings" parses and becomes "Warning".
            if (!Enum.TryParse(operationResult, true, out ResultType resultType))
            {
                return operationResult;
            }

            switch (resultType)
            {
                case ResultType.Success:
                    return "Success";
                case ResultType.SuccessWithWarnings:
                    return "Warning";
                case ResultType.Aborted:
                    return "Aborted";
                case ResultType.Failed:
                // A retry after a backup failure is worded as a plain Failure.
                case ResultType.BackupFailureRetry:
                    return "Failure";
                default:
                    return operationResult;
            }
        }

        public static string OperationTypeToEmailSubject(string operationType)
        {
            if (!Enum.TryParse(operationType, true, out JobOperationTypes jobOperationType))
            {
                return operationType;
            }

            switch (jobOperationType)
            {
                case JobOperationTypes.OffsiteCopy:
                    return "Offsite Copy";
                case JobOperationTypes.OffsiteRestore:
                    return "Offsite Restore";
                default:
                    // Only the two offsite types get spaced names. Any other parsed type is
                    // written as its member name in its declared casing, whatever the casing of
                    // the input.
                    return jobOperationType.ToString();
            }
        }
    }
}
