/*
 * A snapshot of one backup's progress: identifiers, current operation and file, step, file and VM
 * counters, byte counts, bandwidth and UI flags, serializable by data-contract and binary
 * formatters. The constructor marks a new report Idle. Copy makes a property-by-property
 * duplicate, so later changes to the source do not show in the copy. Hash codes come from Username
 * alone.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Progress
{
    [Serializable]
    [DataContract]
    [DebuggerDisplay("{Username} - {File}")]
    public class BackupProgressReport
    {
        // Unique identifier for the backup
        [DataMember]
        public string ProgressId { get; set; }

        [DataMember]
        public string VmGuid { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string SubOperation { get; set; }

        [DataMember]
        public string File { get; set; }

        [DataMember]
        public string VirtualMachine { get; set; }

        [DataMember]
        public int StepIndex { get; set; }

        [DataMember]
        public int StepCount { get; set; }

        [DataMember]
        public int CurrentFileIndex { get; set; }

        [DataMember]
        public int FileCount { get; set; }

        [DataMember]
        public int CurrentVirtualMachineIndex { get; set; }

        [DataMember]
        public int VirtualMachineCount { get; set; }

        [DataMember]
        public Int64 CurrentDataTransferred { get; set; }

        [DataMember]
        public Int64 TotalToBeTransferred { get; set; }

        [DataMember]
        public Int64 VmCurrentDataTransferred { get; set; }

        [DataMember]
        public Int64 VmTotalToBeTransferred { get; set; }

        [DataMember]
        public Int64 Bandwidth { get; set; }

        [DataMember]
        public bool Idle { get; set; }

        [DataMember]
        public bool ShowMarquee { get; set; }

        [DataMember]
        public bool AllowAbort { get; set; }

        [DataMember]
        public bool AllowPostpone { get; set; }

        /// <summary>
        /// Hashes on Username only, so two reports for the same user get the same hash code
        /// whatever their progress; a null Username throws NullReferenceException.
        /// </summary>
        public override int GetHashCode()
        {
            return Username.GetHashCode();
        }

        public BackupProgressReport()
        {
            // New reports start idle; every other bool is false, counters are 0 and strings are
            // null.
            Idle = true;
        }

        /// <summary>
        /// Copies all 22 properties one by one. Each is a value type or an immutable string, so the
        /// result shares no mutable state with the source. A null report throws
        /// NullReferenceException on the first read.
        /// </summary>
        public static BackupProgressReport Copy(BackupProgressReport report)
        {
            // Idle is assigned from the source and overrides the constructor's true, so an active
            // report stays active in its copy.
            return new BackupProgressReport
            {
                AllowAbort = report.AllowAbort,
                AllowPostpone = report.AllowPostpone,
                Bandwidth = report.Bandwidth,
                CurrentDataTransferred = report.CurrentDataTransferred,
                TotalToBeTransferred = report.TotalToBeTransferred,
                VmCurrentDataTransferred = report.VmCurrentDataTransferred,
                VmTotalToBeTransferred = report.VmTotalToBeTransferred,
                CurrentFileIndex = report.CurrentFileIndex,
                CurrentVirtualMachineIndex = report.CurrentVirtualMachineIndex,
                File = report.File,
                FileCount = report.FileCount,
                Idle = report.Idle,
                Operation = report.Operation,
                SubOperation = report.SubOperation,
                ProgressId = report.ProgressId,
                ShowMarquee = report.ShowMarquee,
                Username = report.Username,
                VirtualMachine = report.VirtualMachine,
                VirtualMachineCount = report.VirtualMachineCount,
                VmGuid = report.VmGuid,
                StepIndex = report.StepIndex,
                StepCount = report.StepCount,
            };
        }
    }
}
