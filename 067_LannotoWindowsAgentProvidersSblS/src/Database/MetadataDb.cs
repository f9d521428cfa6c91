/*
 * Stores and reads back disk metadata in a SQLite database opened through the base DbController:
 * one DiskAreas row per disk area, one Partitions row per partition, and a FailedBlocks table of
 * block offsets. Open must run first, because every command is built on the inherited
 * DbConnection. Most values are written as their ToString text and parsed back when read, so
 * IsSystemDisk and GetVolumeDetails depend on the text that AddDiskAreaDetails writes. For
 * example, issystemvolume holds the text of a bool. AddFailedBlocks replaces the whole
 * failed-block table on each call, and GetFailedBlocks reads it back.
 */
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Providers.Common.Databases;
using static Lannoto.WindowsAgent.Providers.Common.Databases.Descriptors;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Lannoto.Common.Tracing.Sources;

#pragma warning disable 1591

namespace Lannoto.WindowsAgent.Providers.SblStore.Database
{
    //No abstract, fields in base class should be enough - primarily due to lack of need of other type properties
    internal class MetadataDb : DbController
    {
        private bool disposed = false;
        public MetadataDb(string databasePath, ITraceSource logProvider = null) : base(databasePath)
        { }

        /// <summary>
        /// Call before any other method; append is passed to OpenBase together with the metadata
        /// database type.
        /// </summary>
        public void Open(bool append)
        {
            base.OpenBase(append, DataBase.DataBaseType.Metadata);
        }

        public enum MetadataTypes
        {
            DiskIdentifier,
            DiskSize,
            SectorSize,
            MachineName,
            MemorySize,
            InterfaceType,
            Model,
            MediaType,
            ScsiBus,
            ScsiLun,
            ScsiPort,
            ScsiTargetId,
            Pnpid,
            Serial
        }

        /// <summary>
        /// Inserts one DiskAreas row. If VolumeDetails is null, every ?. chain yields null, so all
        /// the volume columns are stored as NULL together and only offset, capacity, raw and
        /// isbackedup carry values.
        /// </summary>
        public void AddDiskAreaDetails(long startingOffset, DiskAreaDetails diskAreaDetails, bool isBackedUp)
        {
            //Exclude the non-written part of the partition from length (unallocated area at the end)
            long actualLength = diskAreaDetails.Length;
            // Example: an area with Length 100 GB whose volume reports ActualVolumeCapacity 99 GB
            // is stored with 99 GB.
            if (diskAreaDetails.VolumeDetails != null)
            {
                actualLength = diskAreaDetails.VolumeDetails.ActualVolumeCapacity;
            }

            using (var command = new SQLiteCommand(this.DbConnection))
            {
                // The placeholders are positional, so the Parameters.Add calls below must stay in
                // the same order as the column list; the parameter names do not bind them.
                command.CommandText =
                    "INSERT INTO [" + Table.TableType.DiskAreas +
                    "] ([volumename], [filesystemtype], [drivetype], [startingoffset], " +
                    "[actualvolumecapacity], [driveletter], [blocksize], [issystemvolume], [freespace], [snapshotid], [raw], [isbackedup]) " +
                    "VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                command.Parameters.Add(new SQLiteParameter("volumename", diskAreaDetails.VolumeDetails?.VolumeName));
                command.Parameters.Add(new SQLiteParameter("filesystemtype", diskAreaDetails.VolumeDetails?.FileSystemType.ToString()));
                command.Parameters.Add(new SQLiteParameter("drivetype", diskAreaDetails.VolumeDetails?.DriveType.ToString()));
                // Stored as decimal text; GetVolumeDetails reads it back with long.Parse.
                command.Parameters.Add(new SQLiteParameter("startingoffset", startingOffset.ToString()));
                command.Parameters.Add(new SQLiteParameter("actualvolumecapacity", actualLength.ToString()));
                command.Parameters.Add(new SQLiteParameter("driveletter", diskAreaDetails.VolumeDetails?.DriveLetter));
                command.Parameters.Add(new SQLiteParameter("blocksize", diskAreaDetails.VolumeDetails?.BlockSize.ToString()));
                command.Parameters.Add(new SQLiteParameter("issystemvolume", diskAreaDetails.VolumeDetails?.IsSystemVolume.ToString()));
                command.Parameters.Add(new SQLiteParameter("freespace", diskAreaDetails.VolumeDetails?.FreeSpace.ToString()));
                // The snapshot id is dropped when VSS is not supported, even if ShadowCopyDetails
                // is set.
                command.Parameters.Add(new SQLiteParameter("snapshotid", !diskAreaDetails.VssSupported ? null : diskAreaDetails.ShadowCopyDetails?.SnapshotId.ToString()));
                command.Parameters.Add(new SQLiteParameter("raw", diskAreaDetails.Raw.ToString()));
                // Bound as a bool rather than text. This is why GetVolumeDetails filters it with
                // isbackedup = 1 and reads it through Convert.ToBoolean.
                command.Parameters.Add(new SQLiteParameter("isbackedup", isBackedUp));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true as soon as any row's issystemvolume text equals "True". Rows written
        /// without VolumeDetails hold NULL there and never match, so an empty table gives false.
        /// </summary>
        public bool IsSystemDisk()
        {
            using (var command = new SQLiteCommand(this.DbConnection))
            {
                command.CommandText = string.Format("SELECT * FROM {0} WHERE issystemvolume = \"True\"", Table.TableType.DiskAreas);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns one SavedVolumeDetails per matching DiskAreas row. Rows without a volume name
        /// carry only their offset, capacity and backup flag.
        /// </summary>
        public List<SavedVolumeDetails> GetVolumeDetails(bool excludeNotBackedUpVolumes, bool excludeUnnamedVolumes)
        {
            var volumes = new List<SavedVolumeDetails>();
            using (var command = new SQLiteCommand(this.DbConnection))
            {
                command.CommandText = string.Format("SELECT * FROM {0}", Table.TableType.DiskAreas);
                string whereClausePart = "";
                if (excludeUnnamedVolumes)
                    whereClausePart = "volumename IS NOT NULL";
                // Example: both flags true gives "WHERE volumename IS NOT NULL AND isbackedup =
                // 1"; only excludeNotBackedUpVolumes gives "WHERE isbackedup = 1"; both false adds
                // no WHERE clause.
                if (excludeNotBackedUpVolumes)
                {
                    if (excludeUnnamedVolumes)
                        whereClausePart += " AND ";
                    whereClausePart += "isbackedup = 1";
                }
                if (!string.IsNullOrEmpty(whereClausePart))
                    command.CommandText += " WHERE " + whereClausePart;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // startingoffset is read for every row because AddDiskAreaDetails always
                        // writes it.
                        var volume = new SavedVolumeDetails
                        {
                            StartingOffset = long.Parse((string)reader["startingoffset"]),
                        };
                        // Left at its default when the column is NULL.
                        if (reader["actualvolumecapacity"].GetType() != typeof(System.DBNull))
                        {
                            volume.ActualVolumeCapacity = long.Parse((string)reader["actualvolumecapacity"]);
                        }
                        // Volume columns are read only when volumename is present, since a cast of
                        // DBNull to string throws. Rows written without VolumeDetails hold NULL in
                        // all of these columns.
                        if (reader["volumename"].GetType() != typeof(System.DBNull))
                        {
                            volume.VolumeName = (string)reader["volumename"];
                            volume.IsSystemVolume = bool.Parse((string)reader["issystemvolume"]);
                            volume.FileSystemType = FileSystem.GetFileSystemType((string)reader["filesystemtype"]);
                            volume.DriveType = Drive.GetDriveType((string)reader["drivetype"]);
                            volume.DriveLetter = (string)reader["driveletter"];
                            volume.BlockSize = int.Parse((string)reader["blocksize"]);
                            volume.FreeSpace = long.Parse((string)reader["freespace"]);
                            volume.IsSystemVolume = bool.Parse((string)reader["issystemvolume"]);
                            volume.StartingOffset = long.Parse((string)reader["startingoffset"]);
                        }
                        // Read for every row, whatever the filters were.
                        volume.IsBackedUp = Convert.ToBoolean(reader["isbackedup"]);
                        volumes.Add(volume);
                    }
                }
            }
            return volumes;
        }

        /// <summary>
        /// Inserts one Partitions row. A null partitionDetails stores NULL in every column; the
        /// other values are stored as text.
        /// </summary>
        public void AddPartitionDetails(PartitionDetails partitionDetails)
        {
            using (var command = new SQLiteCommand(this.DbConnection))
            {
                command.CommandText =
                    "INSERT INTO [" + Table.TableType.Partitions +
                    "] ([deviceid], [bootable], [bootpartition], [primarypartition], [type], [diskindex], [partitionindex]) " +
                    "VALUES(?, ?, ?, ?, ?, ?, ?)";
                command.Parameters.Add(new SQLiteParameter("deviceid", partitionDetails?.DeviceId));
                command.Parameters.Add(new SQLiteParameter("bootable", partitionDetails?.Bootable.ToString()));
                command.Parameters.Add(new SQLiteParameter("bootpartition", partitionDetails?.BootPartition.ToString()));
                command.Parameters.Add(new SQLiteParameter("primarypartition", partitionDetails?.PrimaryPartition.ToString()));
                command.Parameters.Add(new SQLiteParameter("type", partitionDetails?.Type));
                command.Parameters.Add(new SQLiteParameter("diskindex", partitionDetails?.DiskIndex.ToString())); 
                command.Parameters.Add(new SQLiteParameter("partitionindex", partitionDetails?.PartitionIndex.ToString())); 
                command.ExecuteNonQuery();
            }
        }

        public void AddFailedBlocks(List<long> failedBlockOffsets)
        {
            //we only add them after scanning of all files is complete - so we use them to write SkippedFiles.txt file and then add new failed blocks
            using (var command = new SQLiteCommand(this.DbConnection))
            {
                command.CommandText = string.Format("DELETE FROM {0};", Table.TableType.FailedBlocks);
                command.ExecuteNonQuery();
            }
            // Each offset gets its own INSERT command. Duplicates are inserted as separate rows,
            // and an empty list leaves the table cleared.
            foreach (var blockOffset in failedBlockOffsets)
            {
                using (var command = new SQLiteCommand(this.DbConnection))
                {
                    command.CommandText =
                        "INSERT INTO [" + Table.TableType.FailedBlocks +
                        "] ([blockOffset]) " +
                        "VALUES(?)";
                    // Bound as a long, not text, so GetFailedBlocks can cast the column straight
                    // to long.
                    command.Parameters.Add(new SQLiteParameter("blockOffset", blockOffset));
                    command.ExecuteNonQuery();
                }
            }
        }

        public List<long> GetFailedBlocks()
        {
            var failedBlocks = new List<long>();
            using (var command = new SQLiteCommand(this.DbConnection))
            {
                // The query has no ORDER BY, so rows come back in whatever order SQLite returns
                // them.
                command.CommandText = string.Format("SELECT * FROM {0}", Table.TableType.FailedBlocks);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var blockOffset = (long)reader["blockOffset"];
                        failedBlocks.Add(blockOffset);
                    }
                }
            }

            return failedBlocks;
        }

        /// <summary>
        /// The flag is set on the first call; base disposal is forwarded on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
