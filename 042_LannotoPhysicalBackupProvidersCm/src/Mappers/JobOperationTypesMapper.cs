/*
 * Converts between the agent's JobOperationTypes, which is combined with bitwise OR, and the
 * WelleRix operation type enums used for history filtering and error reporting. The two list
 * overloads fold a filter list into one combined flag value, treating a missing or empty filter as
 * All. The single-value methods go the other way and recognise one value at a time by exact match.
 * There is no shared state, so the methods can be called in any order.
 */
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.History;
using ErrorMessageOperationType = WelleRix.Contracts.Dto.Enums.Common.ErrorMessageOperationType;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class JobOperationTypesMapper
    {
        /// <summary>
        /// Only Backup and OffsiteBackup have agent counterparts here. Restore, SetJobScripts,
        /// ValidationScript and any other value map to None, although JobOperationTypeMapper does
        /// produce those kinds in the reverse direction.
        /// </summary>
        public static JobOperationTypes ToJobOperationType(this JobOperationType jobOperationType)
        {
            switch (jobOperationType)
            {
                case JobOperationType.Backup:
                    return JobOperationTypes.Backup;
                case JobOperationType.OffsiteBackup:
                    return JobOperationTypes.OffsiteCopy;
                default:
                    return JobOperationTypes.None;
            }
        }

        public static JobOperationTypes ToJobOperationType(
            this List<JobAndSubOperationType> jobOperationTypeList)
        {
            // An absent filter means no restriction, so null and empty both return All rather than
            // None.
            if (jobOperationTypeList == null || jobOperationTypeList.Count == 0)
            {
                return JobOperationTypes.All;
            }

            // Starts from None and ORs in one flag per recognised key; for example, keys Backup
            // and ValidationScript give Backup | ValidationScript. Duplicate keys change nothing
            // because OR is idempotent. Keys such as Restore are ignored, so a list holding only
            // Restore returns None, which differs from the All returned for an empty list.
            JobOperationTypes jobOperationTypes = JobOperationTypes.None;

            foreach (var jobAndSubOperationType in jobOperationTypeList)
            {
                switch (jobAndSubOperationType.Key)
                {
                    case JobOperationType.Backup:
                        jobOperationTypes |= JobOperationTypes.Backup;
                        break;
                    case JobOperationType.OffsiteBackup:
                        jobOperationTypes |= JobOperationTypes.OffsiteCopy;
                        break;
                    case JobOperationType.SetJobScripts:
                        jobOperationTypes |= JobOperationTypes.SetJobScripts;
                        break;
                    case JobOperationType.ValidationScript:
                        jobOperationTypes |= JobOperationTypes.ValidationScript;
                        break;
                }
            }
            return jobOperationTypes;
        }

        public static JobOperationTypes ToJobOperationType(
            this List<ErrorMessageOperationType> jobOperationTypeList)
        {
            // Null or empty again means All, the same as in the JobAndSubOperationType overload.
            if (jobOperationTypeList == null || jobOperationTypeList.Count == 0)
            {
                return JobOperationTypes.All;
            }

            // Uses the same accumulation, keyed on error message kinds: BackupError adds Backup
            // and OffsiteCopyError adds OffsiteCopy. Unlisted kinds such as Default add nothing,
            // so a list of only Default returns None.
            JobOperationTypes jobOperationTypes = JobOperationTypes.None;

            foreach (ErrorMessageOperationType errorMessageOperationType in jobOperationTypeList)
            {
                switch (errorMessageOperationType)
                {
                    case ErrorMessageOperationType.BackupError:
                        jobOperationTypes |= JobOperationTypes.Backup;
                        break;
                    case ErrorMessageOperationType.OffsiteCopyError:
                        jobOperationTypes |= JobOperationTypes.OffsiteCopy;
                        break;
                    case ErrorMessageOperationType.SetJobScripts:
                        jobOperationTypes |= JobOperationTypes.SetJobScripts;
                        break;
                    case ErrorMessageOperationType.ValidationScript:
                        jobOperationTypes |= JobOperationTypes.ValidationScript;
                        break;
                }
            }
            return jobOperationTypes;
        }

        /// <summary>
        /// The switch compares whole values, so it expects exactly one flag. None, All or a
        /// combination such as Backup | OffsiteCopy returns Default.
        /// </summary>
        public static ErrorMessageOperationType ToErrorMessageOperationType(
            this JobOperationTypes jobOperationTypes)
        {
            switch (jobOperationTypes)
            {
                case JobOperationTypes.Backup:
                    return ErrorMessageOperationType.BackupError;
                case JobOperationTypes.OffsiteCopy:
                    return ErrorMessageOperationType.OffsiteCopyError;
                case JobOperationTypes.SetJobScripts:
                    return ErrorMessageOperationType.SetJobScripts;
                case JobOperationTypes.ValidationScript:
                    return ErrorMessageOperationType.ValidationScript;
                default:
                    return ErrorMessageOperationType.Default;
            }
        }
    }
}
