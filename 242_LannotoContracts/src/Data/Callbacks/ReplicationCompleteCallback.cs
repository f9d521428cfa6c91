namespace Lannoto.Contracts.Data.Callbacks
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    ///     Argument specific to ReplicationCompleteCallback - sending the job ID and Last Replication Result, Time and Virtual
    ///     Machine ID
    /// </summary>
    [DataContract]
    public class ReplicationCompleteCallback
    {
        /// <summary>
        ///     The job ID for this job
        /// </summary>
        [DataMember]
        public string JobId { get; set; }

        /// <summary>
        ///     The last replication result for the job
        /// </summary>
        [DataMember]
        public int LastReplicationResult { get; set; }

        /// <summary>
        ///     The last replication time for the job
        /// </summary>
        [DataMember]
        public DateTime LastReplicationTime { get; set; }

        /// <summary>
        ///     The Virtual Machine ID for the job - Needed so we can update the virtual machine details in HMWC with the new "Last
        ///     Successful Replication Time"
        /// </summary>
        [DataMember]
        public string VirtualMachineId { get; set; }
    }
}
