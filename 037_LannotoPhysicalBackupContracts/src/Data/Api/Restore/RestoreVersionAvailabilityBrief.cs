/*
 * Query asking whether a chosen version of an entity exists at a given backup location.
 */
using System;
using Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class RestoreVersionAvailabilityBrief
    {
        public LocationBrief Location { get; set; }

        public string EntityDetails { get; set; }

        public DateTime SelectedVersion { get; set; }
    }
}
