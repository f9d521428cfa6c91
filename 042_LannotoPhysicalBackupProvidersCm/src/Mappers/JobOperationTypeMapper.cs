/*
 * Narrows the agent's JobOperationTypes value to the single WelleRix JobOperationType used in
 * activity and history DTOs.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class JobOperationTypeMapper
    {
        /// <summary>
        /// Only exact matches are mapped, and OffsiteCopy is renamed OffsiteBackup. None, or a
        /// value built with | that equals none of the five cases, becomes Unknown.
        /// </summary>
        public static JobOperationType ToJobOperationType(this JobOperationTypes jobOperationType)
        {
            switch (jobOperationType)
            {
                case JobOperationTypes.Backup:
                    return JobOperationType.Backup;
                case JobOperationTypes.OffsiteCopy:
                    return JobOperationType.OffsiteBackup;
                case JobOperationTypes.Restore:
                    return JobOperationType.Restore;
                case JobOperationTypes.SetJobScripts:
                    return JobOperationType.SetJobScripts;
                case JobOperationTypes.ValidationScript:
                    return JobOperationType.ValidationScript;
                default:
                    return JobOperationType.Unknown;
            }
        }
    }
}
