/*
 * Records per-disk metadata in a metadata database at a caller-given path, and reads it back when
 * a backed-up disk is restored. Each public method opens its own MetadataDb on that path, calls
 * Open(true), does one write or read, and disposes it when its using block ends, so no connection
 * is shared between calls. SetVersionMetadata writes machine and physical disk properties plus
 * disk area and partition rows. The other methods read those values back as an identifier, restore
 * details, a system-disk flag, restorable volumes or failed block offsets.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Providers.SblStore.Database;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.WindowsAgent.Providers.SblStore
{
    public class MetadataOperations : IMetadataOperations
    {
        /// <summary>
        /// Handed to every MetadataDb this class creates, so database work is traced through the
        /// caller's source.
        /// </summary>
        private readonly ITraceSource logger;

        public MetadataOperations(ITraceSource logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Each disk property is stored under the name of its MetadataTypes member, with an empty
        /// string as the third argument. Disk areas and partitions are then added in the order the
        /// layout enumerates them.
        /// </summary>
        public void SetVersionMetadata(string metadataPath, string diskIdentifier, Contracts.Data.PhysicalDiskLayout physicalDiskLayout, List<string> excludedVolumes)
        {
            using (MetadataDb metaDb = new MetadataDb(metadataPath, this.logger))
            {
                metaDb.Open(true);

                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.MachineName.ToString(), Environment.MachineName, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.DiskIdentifier.ToString(), diskIdentifier, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.DiskSize.ToString(), physicalDiskLayout.PhysicalDiskDetails.Size, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.SectorSize.ToString(), physicalDiskLayout.PhysicalDiskDetails.BytesPerSector, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.InterfaceType.ToString(), physicalDiskLayout.PhysicalDiskDetails.Interface, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.MediaType.ToString(), physicalDiskLayout.PhysicalDiskDetails.MediaType, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.Model.ToString(), physicalDiskLayout.PhysicalDiskDetails.Model, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.ScsiBus.ToString(), physicalDiskLayout.PhysicalDiskDetails.ScsiBus, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.ScsiLun.ToString(), physicalDiskLayout.PhysicalDiskDetails.ScsiLun, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.ScsiPort.ToString(), physicalDiskLayout.PhysicalDiskDetails.ScsiPort, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.ScsiTargetId.ToString(), physicalDiskLayout.PhysicalDiskDetails.ScsiTargetId, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.Pnpid.ToString(), physicalDiskLayout.PhysicalDiskDetails.Pnpid, "");
                metaDb.AddDbMetadata(MetadataDb.MetadataTypes.Serial.ToString(), physicalDiskLayout.PhysicalDiskDetails.PSerial, "");

                foreach (var metDisk in physicalDiskLayout.DiskAreaDetails)
                {
                    // excludedVolumes must not be null, since Enumerable.Contains throws on a null
                    // source. Names are matched case-insensitively, so an excluded "data" marks an
                    // area named "DATA" unavailable. An empty list leaves every area available.
                    bool isAvailable = !excludedVolumes.Contains(metDisk.Value.VolumeName, System.StringComparer.OrdinalIgnoreCase);
                    metaDb.AddDiskAreaDetails(metDisk.Key, metDisk.Value, isAvailable);
                }

                foreach (var metPart in physicalDiskLayout.PartitionDetails)
                {
                    metaDb.AddPartitionDetails(metPart);
                }
            }

        }

        /// <summary>
        /// Joins the stored Pnpid and Serial with "--", so "A" and "B" give "A--B". A null lookup
        /// concatenates as an empty string, so a missing Pnpid yields "--B".
        /// </summary>
        public string GetUniqueId(string metadataPath)
        {
            using (MetadataDb metaDb = new MetadataDb(metadataPath, this.logger))
            {
                metaDb.Open(true);
                string pnpId = metaDb.GetDbMetadata(MetadataDb.MetadataTypes.Pnpid.ToString());
                string serial = metaDb.GetDbMetadata(MetadataDb.MetadataTypes.Serial.ToString());
                return pnpId + "--" + serial;
            }

        }

        public DiskSpecificRestoreDetails GetDiskRestoreDetails(string metadataPath)
        {
            DiskSpecificRestoreDetails details = new DiskSpecificRestoreDetails();
            using (MetadataDb metaDb = new MetadataDb(metadataPath, this.logger))
            {
                metaDb.Open(true);

                // GetDiskRestoreDetails fills the details object from values written by
                // SetVersionMetadata, reading each one back by the same MetadataTypes name.
                details.DiskIdentifier = metaDb.GetDbMetadata(MetadataDb.MetadataTypes.DiskIdentifier.ToString());

                // Values come back as strings and are parsed only when non-empty, so a missing
                // value leaves that field at the object's default. Non-numeric text makes
                // int.Parse or long.Parse throw.
                string sectorSize = metaDb.GetDbMetadata(MetadataDb.MetadataTypes.SectorSize.ToString());
                string scsiBus = metaDb.GetDbMetadata(MetadataDb.MetadataTypes.ScsiBus.ToString());
                string scsiLun = metaDb.GetDbMetadata(MetadataDb.MetadataTypes.ScsiLun.ToString());
                string sizeData = metaDb.GetDbMetadata(MetadataDb.MetadataTypes.DiskSize.ToString());

                if (!string.IsNullOrEmpty(sectorSize))
                    details.SectorSize = int.Parse(sectorSize);

                if (!string.IsNullOrEmpty(scsiBus))
                    details.ScsiBus = int.Parse(scsiBus);

                if (!string.IsNullOrEmpty(scsiLun))
                    details.ScsiLun = int.Parse(scsiLun);

                // The disk size becomes the stream length and is parsed as long because disk byte
                // counts can exceed the int range.
                if (!string.IsNullOrEmpty(sizeData))
                    details.StreamLength = long.Parse(sizeData);

                // Passes false for both flags, unlike GetVolumesAvailableForRestore, which passes
                // true and the caller's excludeUnnamedVolumes.
                details.VolumeDetails = metaDb.GetVolumeDetails(false, false);
            }
            return details;
        }

        public bool IsSystemDisk(string metadataPath)
        {
            using (MetadataDb metaDb = new MetadataDb(metadataPath, this.logger))
            {
                metaDb.Open(true);
                // The result is computed before the using block disposes the database.
                return metaDb.IsSystemDisk();
            }
        }

        public List<SavedVolumeDetails> GetVolumesAvailableForRestore(string metadataPath, bool excludeUnnamedVolumes)
        {
            using (MetadataDb metaDb = new MetadataDb(metadataPath, this.logger))
            {
                metaDb.Open(true);
                // The caller's excludeUnnamedVolumes is forwarded unchanged as the second
                // argument.
                return metaDb.GetVolumeDetails(true, excludeUnnamedVolumes);
            }
        }

        public void AddFailedBlocks(string metadataPath, List<long> failedBlockOffsets)
        {
            using (MetadataDb metaDb = new MetadataDb(metadataPath, this.logger))
            {
                metaDb.Open(true);
                // These offsets are stored in the same database file that GetFailedBlocks later
                // reads them from.
                metaDb.AddFailedBlocks(failedBlockOffsets);
            }
        }

        public List<long> GetFailedBlocks(string metadataPath)
        {
            using (MetadataDb metaDb = new MetadataDb(metadataPath, this.logger))
            {
                metaDb.Open(true);
                return metaDb.GetFailedBlocks();
            }
        }
    }
}
