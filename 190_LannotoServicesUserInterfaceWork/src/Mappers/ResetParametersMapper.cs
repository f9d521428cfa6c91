/*
 * Converts reset parameters between the UI brief and the domain ResetParameters. Going in, it
 * casts the ints to enums, maps the reset location through BackupLocationMapper, and passes the
 * session and retry jobs through. Going out, it maps the single reset location to a brief,
 * rewrites that brief's description for the server, S3 and Azure types, and reads the job id, host
 * label and VM name from the parameters' Job.
 */
using System.Collections.Generic;
using System.Linq;

using Lannoto.Contracts.Data.Config;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Reset;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Vmb.SharedContracts.Data.Config;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using S3BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.S3BackupLocation;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public class ResetParametersMapper
    {
        public ResetParameters Map(ResetParametersBrief resetParametersBrief, Job sessionJob, Job retryJob)
        {
            // The casts to ResetBackupReason, ResetScope and BackupVersionFormat do not check the
            // range, so an undefined int becomes an undefined enum value.
            ResetParameters resetParameters = new ResetParameters((ResetBackupReason)resetParametersBrief.ResetBackupReason, sessionJob, retryJob, BackupLocationMapper.MapBackupLocation(resetParametersBrief.ResetLocation), resetParametersBrief.VirtualMachineSystemId, resetParametersBrief.ClusterId, resetParametersBrief.IsPrimary)
            {
                ResetScope = (ResetScope)resetParametersBrief.ResetScope,
                BackupVersionFormat = (BackupVersionFormat)resetParametersBrief.BackupVersionFormat,
            };

            return resetParameters;
        }

        public ResetParametersBrief Map(ResetParameters resetParameters)
        {
            // The single location is wrapped in a list so the collection mapper can be reused.
            IEnumerable<BackupLocationBrief> backupLocationBriefs = BackupLocationMapper.MapBackupLocationBriefs(new List<BackupLocation>() { resetParameters.ResetLocation });
            // The result is turned into a list once so the checks and First below do not enumerate
            // it twice.
            IList<BackupLocationBrief> backupLocationBriefsList = backupLocationBriefs as IList<BackupLocationBrief> ??
                                                                  backupLocationBriefs.ToList();
            // If the location mapper yields no briefs, the method returns null instead of a
            // partial brief.
            if (backupLocationBriefs != null && backupLocationBriefsList.Any())
            {
                var resetLocation = backupLocationBriefsList.First();
                // The description is changed on the same brief object that becomes ResetLocation.
                BuildRestDescription(resetLocation);
                // The Job must not be null, because its ID, HostLabel and VmName are read
                // directly.
                return new ResetParametersBrief
                {
                    JobId = resetParameters.Job.ID,
                    HostName = resetParameters.Job.HostLabel,
                    VmName = resetParameters.Job.VmName,
                    ResetLocation = resetLocation,
                    ResetBackupReason = (int) resetParameters.ResetBackupReason,
                    BackupVersionFormat = (int)resetParameters.BackupVersionFormat,
                    IsPrimary = resetParameters.IsPrimary,
                    ResetScope = (int)resetParameters.ResetScope,
                    VirtualMachineSystemId = resetParameters.VirtualMachineSystemId,
                    ClusterId = resetParameters.ClusterId
                };
            }

            return null;
        }

        /// <summary>
        /// For the server type, " (username)" is appended to the existing description, as
        /// ResetFlagMapper does. For S3 the description is replaced with the volume name, "|" and
        /// the S3 type name. For Azure it becomes the username plus "|Azure". Other types keep
        /// their description.
        /// </summary>
        private void BuildRestDescription(BackupLocationBrief backupLocationBrief)
        {
            if (backupLocationBrief.LocationType == (int)LocationType.Server)
            {
                backupLocationBrief.Description += string.Format(" ({0})", backupLocationBrief.Username);
            }
            if (backupLocationBrief.LocationType == (int)LocationType.AmazonS3)
            {
                // ServerType is cast to S3BackupLocationType and turned into a string. An int with
                // no matching member prints as its number.
                backupLocationBrief.Description = backupLocationBrief.VolumeName + "|" + ((S3BackupLocation.S3BackupLocationType)backupLocationBrief.ServerType).ToString();
            }
            if (backupLocationBrief.LocationType == (int)LocationType.AzureBlobStorage)
            {
                backupLocationBrief.Description = backupLocationBrief.Username + "|Azure";
            }

        }
    }
}
