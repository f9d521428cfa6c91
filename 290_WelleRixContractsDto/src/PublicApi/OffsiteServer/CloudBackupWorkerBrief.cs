using System;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.OffsiteServer
{
    /// <summary>
    /// Registration record of a worker under a cloud backup provider, holding its address, its two
    /// TCP ports and its timezone.
    /// </summary>
    [DataContract]
    public class CloudBackupWorkerBrief : BaseBrief
    {
        /// <summary>
        /// This value refers to Owner Brief Identity
        /// </summary>
        [DataMember]
        public string CloudBackupProviderId { get; set; }

        /// <summary>
        /// Name of the Worker
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Friendly Name of the Worker
        /// </summary>
        [DataMember]
        public string FriendlyName { get; set; }

        /// <summary>
        /// Agent Version of the worker
        /// </summary>
        [DataMember]
        public string WorkerVersion { get; set; }

        /// <summary>
        /// This value refers to Worker Address
        /// </summary>
        [DataMember]
        public string WorkerAddress { get; set; }

        /// <summary>
        /// Local TCP control port listening to instructions.
        /// </summary>
        [DataMember]
        public int WorkerControlPort { get; set; }

        /// <summary>
        /// Local TCP data port listening to instructions.
        /// </summary>
        [DataMember]
        public int WorkerDataPort { get; set; }

        /// <summary>
        /// Current timezone associated with the appliance when registering. This value should be used after applying offSet.
        /// </summary>
        [DataMember]
        public string TimezoneId { get; set; }

        /// <summary>
        /// Offset in minutes from the current timezone.
        /// </summary>
        [DataMember]
        public short? TimezoneOffset { get; set; }

        /// <summary>
        /// Determines whether this instance is active.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is active; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool Active { get; set; }
    }
}
