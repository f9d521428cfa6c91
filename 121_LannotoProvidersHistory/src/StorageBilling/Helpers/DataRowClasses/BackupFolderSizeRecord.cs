/*
 * Holds one row of the BackupFolderSize table: for a backup location and record date, the latest,
 * old-version and obsolete folder sizes, free space and disk size, with the pool, path, account,
 * type and flags of that location. Its fourteen properties correspond to the fourteen
 * Schema.BackupFolderSize columns, with RecordDateUtc standing for RecordDate.
 */
using System;
using Lannoto.Contracts.Interfaces.Logging;
using System.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.History.StorageBilling.Helpers.DataRowClasses
{
   /// <summary>
   /// DataRow object representing the BackupFolderSize table
   /// </summary>
   public class BackupFolderSizeRecord
   {
      public DateTime RecordDateUtc { get; set; }
      public string BackupLocationDbId { get; set; }
      public long BackupFolderSizeLatest { get; set; }
      public long BackupFolderSizeOldVersions { get; set; }
      public long BackupFolderSizeObsolete { get; set; }
      public long FreeSpace { get; set; }
      public long DiskSize { get; set; }
      public string BackupLocationPoolId { get; set; }
      public string LocationPath { get; set; }
      public string UserAccountId { get; set; }
      public long LastUpdatedTicks { get; set; }
      public LocationType BackupLocationType { get; set; }
      /// <summary>
      /// These two bools are held in required Integer columns in the schema.
      /// </summary>
      public bool IsDriveRotation { get; set; }
      public bool IsPrimaryLocation { get; set; }
   }
}
