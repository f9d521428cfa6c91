namespace Lannoto.Contracts.Data.Callbacks
{
    using System.Runtime.Serialization;

    /// <summary>
    ///     Argument specific to ReplicationTargetHostConnectionStatusCallback
    /// </summary>
    [DataContract]
    public class ReplicationTargetHostConnectionStatusCallback
    {
        /// <summary>
        ///     The host id for the replica target that we are trying to connect to
        /// </summary>
        [DataMember]
        public string HostId { get; set; }

        /// <summary>
        ///     The host accessible status for the replica target that we are trying to connect to
        /// </summary>
        [DataMember]
        public int HostAccessibleStatus { get; set; }
    }
}
