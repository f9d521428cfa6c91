/*
 * Holds one row of the ProtectedVmDataSize table: for a VM on a cluster and a job operation type,
 * the protected data size, dedup and configured flags, and the backup location, pool, type and
 * path it belongs to. Its twelve properties correspond to the twelve Schema.ProtectedVmDataSize
 * columns.
 */
using System;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.History.StorageBilling.Helpers.DataRowClasses
{
   /// <summary>
   /// DataRow object representing the ProtectedVmDataSize table
   /// </summary>
   public class ProtectedVmDataSizeRecord
   {
      public DateTime RecordDateUtc { get; set; }
      public JobOperationType OperationType { get; set; }
      public string ClusterId { get; set; }
      public string VirtualMachineSystemId { get; set; }
      public long ProtectedDataSize { get; set; }
      /// <summary>
      /// An int rather than a bool, matching its Integer column directly.
      /// </summary>
      public int DedupEnabled { get; set; }
      public string BackupLocationId { get; set; }
      public string BackupLocationPoolId { get; set; }
      /// <summary>
      /// A bool here but an Integer column with NotNull unset in the schema.
      /// </summary>
      public bool IsConfigured { get; set; }
      public long LastUpdatedTicks { get; set; }
      public LocationType BackupLocationType { get; set; }
      public string LocationPath { get; set; }
   }
}
