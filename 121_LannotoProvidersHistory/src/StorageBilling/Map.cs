/*
 * Converts between database rows and record objects for two storage billing tables, backup folder
 * sizes and protected VM data sizes, in both directions. For each table, one method reads a
 * DataRow into a typed record through the database's ParseDataRowMember. Another method packs
 * loose values into a dictionary keyed by the same Schema column names. Every method is static and
 * keeps no state between calls, so no call order is required.
 */
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.History.StorageBilling.Helpers.DataRowClasses;
using static Lannoto.Providers.History.StorageBilling.Helpers.Schema;
using System;
using System.Collections.Generic;
using System.Data;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.History.StorageBilling
{
    /// <summary>
    /// Has only static mapping methods and no fields. Every column name comes from the statically
    /// imported Schema, so renaming a column there changes what both the readers and the dictionary
    /// builders use.
    /// </summary>
    public class Map
    {
        /// <summary>
        /// Builds a BackupFolderSizeRecord by parsing each column of the row, looked up by its
        /// Schema name, into the property's type. The last argument to ParseDataRowMember is true
        /// only for BackupLocationType, the one enum-typed member here, and false for all other
        /// columns. A new column has to be added both here and in MapBackupFolderSizeValues under
        /// the same Schema name, or the two will no longer cover the same columns.
        /// </summary>
        internal static BackupFolderSizeRecord MapBackupFolderSizeRecord(DataRow row, IDatabase database)
        {
            // RecordDate is read straight into RecordDateUtc. Nothing here adjusts the DateTime
            // kind, so the value arrives exactly as ParseDataRowMember returns it.
            return new BackupFolderSizeRecord()
            {
                RecordDateUtc = database.ParseDataRowMember<DateTime>(row, BackupFolderSize.RecordDate.Name, false),
                BackupLocationDbId = database.ParseDataRowMember<string>(row, BackupFolderSize.BackupLocationDbId.Name, false),
                BackupFolderSizeLatest = database.ParseDataRowMember<Int64>(row, BackupFolderSize.BackupFolderSizeLatest.Name, false),
                BackupFolderSizeOldVersions = database.ParseDataRowMember<Int64>(row, BackupFolderSize.BackupFolderSizeOldVersions.Name, false),
                BackupFolderSizeObsolete = database.ParseDataRowMember<Int64>(row, BackupFolderSize.BackupFolderSizeObsolete.Name, false),
                FreeSpace = database.ParseDataRowMember<Int64>(row, BackupFolderSize.FreeSpace.Name, false),
                DiskSize = database.ParseDataRowMember<Int64>(row, BackupFolderSize.DiskSize.Name, false),
                BackupLocationPoolId = database.ParseDataRowMember<string>(row, BackupFolderSize.BackupLocationPoolId.Name, false),
                UserAccountId = database.ParseDataRowMember<string>(row, BackupFolderSize.UserAccountId.Name, false),
                LastUpdatedTicks = database.ParseDataRowMember<Int64>(row, BackupFolderSize.LastUpdatedTicks.Name, false),
                BackupLocationType = database.ParseDataRowMember<LocationType>(row, BackupFolderSize.BackupLocationType.Name, true),
                IsDriveRotation = database.ParseDataRowMember<bool>(row, BackupFolderSize.IsDriveRotation.Name, false),
                IsPrimaryLocation = database.ParseDataRowMember<bool>(row, BackupFolderSize.IsPrimaryLocation.Name, false),
                LocationPath = database.ParseDataRowMember<string>(row, BackupFolderSize.LocationPath.Name, false),
            };
        }

        /// <summary>
        /// Packs one backup folder size sample into a column-name-to-value dictionary. It covers
        /// the same fourteen columns that MapBackupFolderSizeRecord reads. Values are boxed as
        /// given: sizes stay Int64, the location type stays a LocationType enum and the flags stay
        /// bool. Any conversion to database types happens wherever the dictionary is consumed.
        /// </summary>
        internal static Dictionary<string, object> MapBackupFolderSizeValues(
            DateTime recordDateUtc,
            string backupLocationDbId,
            Int64 backupFolderSizeLatest,
            Int64 backupFolderSizeOldVersions,
            Int64 backupFolderSizeObsolete,
            Int64 freeSpace,
            Int64 diskSize,
            string backupLocationPoolId,
            string userAccountId,
            Int64 lastUpdatedTicks,
            LocationType backupLocationType,
            bool isDrvieRotation,
            bool isPrimaryLocation,
            string locationPath
            )
        {
            // The collection initializer calls Add for each pair. If two Schema names ever
            // resolved to the same string, this would throw ArgumentException instead of
            // overwriting. No argument is checked, so a null string is stored as a null value
            // under its key.
            return new Dictionary<string, object>()
            {
                { BackupFolderSize.RecordDate.Name,  recordDateUtc  },
                { BackupFolderSize.BackupLocationDbId.Name,  backupLocationDbId  },
                { BackupFolderSize.BackupFolderSizeLatest.Name,  backupFolderSizeLatest  },
                { BackupFolderSize.BackupFolderSizeOldVersions.Name,  backupFolderSizeOldVersions  },
                { BackupFolderSize.BackupFolderSizeObsolete.Name,  backupFolderSizeObsolete  },
                { BackupFolderSize.FreeSpace.Name,  freeSpace  },
                { BackupFolderSize.DiskSize.Name,  diskSize  },
                { BackupFolderSize.BackupLocationPoolId.Name,  backupLocationPoolId  },
                { BackupFolderSize.UserAccountId.Name,  userAccountId  },
                { BackupFolderSize.LastUpdatedTicks.Name,  lastUpdatedTicks  },
                { BackupFolderSize.BackupLocationType.Name,  backupLocationType  },
                { BackupFolderSize.IsDriveRotation.Name,  isDrvieRotation  },
                { BackupFolderSize.IsPrimaryLocation.Name,  isPrimaryLocation  },
                { BackupFolderSize.LocationPath.Name,  locationPath  }
            };
        }


        /// <summary>
        /// Builds a ProtectedVmDataSizeRecord from a row in the same way. Here both enum members,
        /// OperationType and BackupLocationType, pass true as the last argument and the rest pass
        /// false. DedupEnabled is parsed as Int32 rather than bool, so it carries whatever integer
        /// the column holds.
        /// </summary>
        internal static ProtectedVmDataSizeRecord MapProtectedVmDataSizeRecord(DataRow row, IDatabase database)
        {
            // The twelve properties set here match the twelve keys produced by
            // MapProtectedVmDataSizeValues, so a column added to one method has to be added to the
            // other.
            return new ProtectedVmDataSizeRecord()
            {
                RecordDateUtc = database.ParseDataRowMember<DateTime>(row, ProtectedVmDataSize.RecordDate.Name, false),
                OperationType = database.ParseDataRowMember<JobOperationType>(row, ProtectedVmDataSize.OperationType.Name, true),
                ClusterId = database.ParseDataRowMember<string>(row, ProtectedVmDataSize.ClusterId.Name, false),
                VirtualMachineSystemId = database.ParseDataRowMember<string>(row, ProtectedVmDataSize.VirtualMachineSystemId.Name, false),
                ProtectedDataSize = database.ParseDataRowMember<Int64>(row, ProtectedVmDataSize.ProtectedDataSize.Name, false),
                DedupEnabled = database.ParseDataRowMember<Int32>(row, ProtectedVmDataSize.DedupEnabled.Name, false),
                BackupLocationId = database.ParseDataRowMember<string>(row, ProtectedVmDataSize.BackupLocationId.Name, false),
                BackupLocationPoolId = database.ParseDataRowMember<string>(row, ProtectedVmDataSize.BackupLocationPoolId.Name, false),
                IsConfigured = database.ParseDataRowMember<bool>(row, ProtectedVmDataSize.IsConfigured.Name, false),
                LastUpdatedTicks = database.ParseDataRowMember<Int64>(row, ProtectedVmDataSize.LastUpdatedTicks.Name, false),
                BackupLocationType = database.ParseDataRowMember<LocationType>(row, ProtectedVmDataSize.BackupLocationType.Name, true),
                LocationPath = database.ParseDataRowMember<string>(row, ProtectedVmDataSize.LocationPath.Name, false),
            };
        }

        /// <summary>
        /// Packs one protected VM data size sample into a dictionary over the twelve columns
        /// MapProtectedVmDataSizeRecord reads. The protectedVmDataSize argument is stored under the
        /// ProtectedDataSize column, the same name the reader uses to fill the ProtectedDataSize
        /// property.
        /// </summary>
        internal static Dictionary<string, object> MapProtectedVmDataSizeValues(
            DateTime recordDateUtc,
            JobOperationType operationType,
            string clusterId,
            string virtualMachineSystemId,
            Int64 protectedVmDataSize,
            Int32 dedupEnabled,
            string backupLocationId,
            string backupLocationPoolId,
            bool isConfigured,
            Int64 lastUpdatedTicks,
            LocationType backupLocationType,
            string locationPath)
        {
            // Both enum arguments are stored as boxed enum values and dedupEnabled as a boxed
            // Int32, mirroring the types the reader parses back. As with the other dictionary, a
            // repeated key would make Add throw.
            return new Dictionary<string, object>()
            {
                { ProtectedVmDataSize.RecordDate.Name,  recordDateUtc  },
                { ProtectedVmDataSize.OperationType.Name,  operationType  },
                { ProtectedVmDataSize.ClusterId.Name,  clusterId  },
                { ProtectedVmDataSize.VirtualMachineSystemId.Name,  virtualMachineSystemId  },
                { ProtectedVmDataSize.ProtectedDataSize.Name,  protectedVmDataSize  },
                { ProtectedVmDataSize.DedupEnabled.Name,  dedupEnabled  },
                { ProtectedVmDataSize.BackupLocationId.Name,  backupLocationId  },
                { ProtectedVmDataSize.BackupLocationPoolId.Name,  backupLocationPoolId  },
                { ProtectedVmDataSize.IsConfigured.Name,  isConfigured  },
                { ProtectedVmDataSize.LastUpdatedTicks.Name,  lastUpdatedTicks  },
                { ProtectedVmDataSize.BackupLocationType.Name,  backupLocationType  },
                { ProtectedVmDataSize.LocationPath.Name,  locationPath  },
            };
        }
    }
}
