using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    /// <summary>
    /// Summary overview of all data for a job's error code
    /// </summary>
    [DataContract]
    public class JobErrorNotificationBrief
    {
        /// <summary>
        /// Cluster's Id seapated by slash
        /// </summary>
        [DataMember]
        public string ClusterId { get; set; }

        /// <summary>
        /// Host's id seapated by slash
        /// </summary>
        [DataMember]
        public string HostId { get; set; }

        /// <summary>
        /// Vm System's Id separated by slash
        /// </summary>
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        /// <summary>
        /// Backed up job id
        /// </summary>
        [DataMember]
        public string JobId { get; set; }

        /// <summary>
        /// Carried as an int rather than an enum, so values outside any known enum still
        /// deserialize without error.
        /// </summary>
        [DataMember]
        public int OperationType { get; set; }

        [DataMember]
        public string OperationLabel { get; set; }

        /// <summary>
        /// In case was called from a HV Host - name of VM
        /// In case was called from a VM-Backup - Hostname of the VM
        /// </summary>
        [DataMember]
        public string VirtualMachineName { get; set; }

        /// <summary>
        /// Name of the host
        /// </summary>
        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// The generic error code
        /// </summary>
        [DataMember]
        public string SummaryLabel { get; set; }

        /// <summary>
        /// The error code needs technical support to solve
        /// </summary>
        [DataMember]
        public bool TechnicalSupport { get; set; }

        /// <summary>
        /// Indicates the error has a VSS cause
        /// </summary>
        [DataMember]
        public bool VssError { get; set; }

        /// <summary>
        /// Indicates the error has a VSS Agent cause
        /// </summary>
        [DataMember]
        public bool VssAgentError { get; set; }

        /// <summary>
        /// Bootstrap class to label the text (e.g. warning, error, success, etc)
        /// </summary>
        [DataMember]
        public string TextClass { get; set; }

        /// <summary>
        /// All error messages relative to this error code. 
        /// </summary>
        [DataMember]
        public List<ErrorNotificationBrief> ErrorNotifications { get; set; }

        /// <summary>
        /// Indicates the error has been caused by the host share being unavailable
        /// </summary>
        [DataMember]
        public bool ShareUnavailable { get; set; }

        /// <summary>
        /// Id of backup location that caused the error.
        /// </summary>
        [DataMember]
        public string BackupLocationId { get; set; }

        /// <summary>
        /// Gives local callers an empty ErrorNotifications list to add to. Deserialized instances
        /// skip this constructor and may carry null.
        /// </summary>
        public JobErrorNotificationBrief()
        {
            this.ErrorNotifications = new List<ErrorNotificationBrief>();
        }
    }
}
