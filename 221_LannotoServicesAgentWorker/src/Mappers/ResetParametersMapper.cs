/*
 * Turns reset parameters into a UI brief by mapping their base backup location through
 * BackupLocationMapper and then rewriting that location's description for display.
 */
namespace Lannoto.Services.Agent.Worker.Mappers
{
    using Lannoto.Contracts.Dto;
    using System.Linq;
    using System.Collections.Generic;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Store.Contracts;

    public static class ResetParametersMapper
    {
        public static ResetParametersUiBrief Map(ResetParametersBrief resetParameters)
        {
            // The single location is wrapped in a list to fit the list-based mapper; if the mapper
            // yields nothing, Map returns null instead of a brief.
            var backupLocationServer = BackupLocationMapper.MapBackupLocationBriefs(new List<BackupLocation>() { resetParameters.ResetLocationBase }).FirstOrDefault();

            if (backupLocationServer != null)
            {
                BuildRestDescription(backupLocationServer);

                return new ResetParametersUiBrief(resetParameters)
                {
                    ResetLocation = backupLocationServer
                };
            }

            return null;
        }

        /// <summary>
        /// Edits the brief in place. For Network, the username is appended, so "Share" with user
        /// "admin" becomes "Share (admin)". S3 gets the volume name and the S3BackupLocationType
        /// name joined by '|', and Azure gets "&lt;username&gt;|Azure". Other types keep their
        /// description.
        /// </summary>
        private static void BuildRestDescription(BackupLocationBrief backupLocationBrief)
        {
            if (backupLocationBrief.LocationType == LocationType.Network)
            {
                backupLocationBrief.Description += $" ({backupLocationBrief.Username})";
            }

            if (backupLocationBrief.LocationType == LocationType.S3)
            {
                backupLocationBrief.Description = $"{backupLocationBrief.VolumeName}|{((S3BackupLocationType)backupLocationBrief.ServerType).ToString()}";
            }

            if (backupLocationBrief.LocationType == LocationType.AzureBlobStorage)
            {
                backupLocationBrief.Description = $"{backupLocationBrief.Username}|Azure";
            }
        }
    }
}
