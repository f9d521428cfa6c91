/*
 * Carries the outcome of a backup-style operation across a data-contract boundary. It holds
 * timing, overall and VSS results, processed sizes and counts, licensing, dedup and disk figures,
 * reset detail, top-level error briefs, post-operation flags and a postponement reason. The
 * KnownType attributes let the serializer send either derived result wherever this base type is
 * declared. The constructor sets the non-zero defaults, and Clone makes a shallow copy of part of
 * the fields.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization;

using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.Messages;
using System.Collections.Concurrent;
using Lannoto.Contracts.Data.Jobs.OperationResults;


namespace Lannoto.Contracts.Data.Controllers
{
  [DataContract]
  [KnownType(typeof(BackupOperationResult))]
  [KnownType(typeof(OffsiteCopyOperationResult))]
  public class BaseOperationResult
  {
    /// <summary>
    /// These are bit flags, so both can be set at once: DisableConcurrency | VirtualMachineNotFound
    /// is 0x3, and 0 means neither is set.
    /// </summary>
    [Flags]
    public enum PostOperationFlags
    {
      DisableConcurrency      = 0x1,
      VirtualMachineNotFound  = 0x2
    }

    [DataMember]
    public Nullable<DateTime> TimeStarted { get; set; }
    [DataMember]
    public Nullable<DateTime> TimeStartedUtc { get; set; }
    [DataMember]
    public Nullable<DateTime> TimeEnded { get; set; }
    [DataMember]
    public Int64 ActiveDuration { get; set; }
    [DataMember]
    public Int64 TotalDuration { get; set; }
    [DataMember]
    public BaseResult JobResult { get; set; }
    [DataMember]
    public SnapshotResult VssResult { get; set; }

    [DataMember]
    public Int64 TotalSize { get; set; }       // Source data size

    [DataMember]
    public Int64 OriginalSizeProcessed { get; set; }
    [DataMember]
    public Int64 TreatedSizeProcessed { get; set; }

    [DataMember]
    public Int64 FilesProcessedCount { get; set; }
    [DataMember]
    public Boolean FirstBackup { get; set; }
    [DataMember]
    public Boolean HasWarnings { get; set; }

    [DataMember]
    public bool SplaLicense { get; set; }

    [DataMember]
    public string LicenseKey { get; set; }

    [DataMember]
    public long TotalVmSourceSize { get; set; }                 //  if dedup is enabled this can stay at -1

    [DataMember]
    public long TotalLatestSize { get; set; }                  //  if dedup is enabled this can stay at -1

    [DataMember]
    public Int64 UncompressedWrittenData { get; set; }

    [DataMember]
    public Boolean? DedupEnabled { get; set; }

    [DataMember]
    public bool MigratedToV7 { get; set; }
    
    [DataMember]
    public Int64 DiskSize { get; set; }                        //  if dedup is enalbled this can stay at -1

    [DataMember]
    public Int64 DiskFreeSpace { get; set; }                   //  if dedup is enalbled this can stay at -1

    [DataMember]
    public ResetCorruptionDetail ResetCorruptionDetail { get; set; }
    
    [DataMember]
    public long TotalProtectedVmDataSize { get; set; }         //  if dedup is enalbled this can stay at -1

    [DataMember]
    public long BackupLocationTrackedSize { get; set; }        //  if dedup is enalbled this can stay at -1

    [DataMember]
    public IEnumerable<ErrorMessageBrief> TopLevelErrorMessageBriefs { get; set; }

    [DataMember]
    public PostOperationFlags PostOperationFlag { get; set; }

    [DataMember]
    public PostponedReason PostponedReason { get; set; }


    /// <summary>
    /// Sets the defaults for a new result: no warnings, an Unknown result, no postponement, and an
    /// empty error list instead of null. The data-contract serializer does not run constructors, so
    /// these defaults apply only to objects built in code.
    /// </summary>
    public BaseOperationResult()
    {
      this.HasWarnings = false;
      this.JobResult = BaseResult.Unknown;
      this.PostponedReason = PostponedReason.None;
      this.TopLevelErrorMessageBriefs = new List<ErrorMessageBrief>();
    }

    /// <summary>
    /// Copies timing, results, processed sizes, file count, flags, postponement and error briefs.
    /// Fields that are not listed keep the constructor defaults, for example TimeStartedUtc,
    /// TotalSize, license, disk and dedup figures, and ResetCorruptionDetail. The error brief
    /// collection is the same instance, not a copy, so a change to one result's list also shows in
    /// the other. Because the method is virtual, derived results can override it; without an
    /// override the clone is always the base type.
    /// </summary>
    public virtual BaseOperationResult Clone()
    {
      var clone = new BaseOperationResult()
      {
        TimeStarted                 = this.TimeStarted,
        TimeEnded                   = this.TimeEnded,
        ActiveDuration              = this.ActiveDuration,
        TotalDuration               = this.TotalDuration,
        JobResult                   = this.JobResult,
        VssResult                   = this.VssResult,
        OriginalSizeProcessed       = this.OriginalSizeProcessed,
        TreatedSizeProcessed        = this.TreatedSizeProcessed,
        FilesProcessedCount         = this.FilesProcessedCount,
        UncompressedWrittenData     = this.UncompressedWrittenData,
        FirstBackup                 = this.FirstBackup,
        HasWarnings                 = this.HasWarnings,
        TopLevelErrorMessageBriefs  = this.TopLevelErrorMessageBriefs,
        PostOperationFlag = this.PostOperationFlag,
        PostponedReason = this.PostponedReason,
      };

      return clone;
    }
  }
}
