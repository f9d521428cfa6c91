/*
 * Carries a snapshot of one job for display: ids linking it to a cluster, host and virtual
 * machine, text and icon fields for presentation, flags for pause, abort, visibility and progress
 * style, and counters for files, steps, bytes and result. Every property is a DataMember on a
 * DataContract class, so all of them are serialized. The class holds no logic, so related fields,
 * such as a current count and its total, must be kept consistent by whoever fills them.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class JobBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineDbId { get; set; }

        [DataMember]
        public string Action { get; set; }

        [DataMember]
        public string TextClass { get; set; }

        [DataMember]
        public string IconClass { get; set; }

        [DataMember]
        public string Operation { get; set; }

        /// <summary>
        /// Plain int with no range enforced by this class; whatever value the sender sets passes
        /// through unchanged.
        /// </summary>
        [DataMember]
        public int ProgressValueNow { get; set; }

        [DataMember]
        public string SubOperation { get; set; }

        [DataMember]
        public string Icon { get; set; }

        [DataMember]
        public string IconFont { get; set; }

        [DataMember]
        public bool IsPaused { get; set; }

        [DataMember]
        public bool IsHidden { get; set; }

        [DataMember]
        public bool AllowPause { get; set; }

        [DataMember]
        public bool AllowAbort { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public int Result { get; set; }

        [DataMember]
        public bool ResultHasWarnings { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool ShowMarquee { get; set; }

        [DataMember]
        public int FileCurrent { get; set; }

        [DataMember]
        public int FileTotal { get; set; }

        [DataMember]
        public bool ShowProgress { get; set; }

        [DataMember]
        public bool GroupProgress { get; set; }

        [DataMember]
        public int CurrentStep { get; set; }

        [DataMember]
        public int TotalSteps { get; set; }

        [DataMember]
        public string ActualOperation { get; set; }

        [DataMember]
        public string ActualSubOperation { get; set; }

        /// <summary>
        /// Type and SubType are bare ints, so their meaning comes from numeric codes shared by
        /// sender and receiver; no enum is enforced here.
        /// </summary>
        [DataMember]
        public int Type { get; set; }

        [DataMember]
        public int SubType { get; set; }

        [DataMember]
        public bool ShowingCurrentInBytes { get; set; }

        /// <summary>
        /// Declared long rather than int, so values beyond int.MaxValue (2,147,483,647), such as
        /// 5,000,000,000, still fit without overflow.
        /// </summary>
        [DataMember]
        public long Current { get; set; }

        [DataMember]
        public bool IsCdpBackup { get; set; }

        [DataMember]
        public bool Visible { get; set; }

        [DataMember]
        public bool ReplicationInProgress { get; set; }
    }
}
