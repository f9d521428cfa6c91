/*
 * Carries what is needed to start a replication session for one virtual machine: its cluster, ids
 * and name, the source host with its type and operating system, the replication host, the open
 * mode, and when the source operation started. Besides serializing as a data contract, it renders
 * itself in two ways for tracing. ToString builds aligned multi-line text, and RenderTo writes
 * each property into a dictionary under its own name through IRenderableAsProperties.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.Common.Tracing.Formatters;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.HostManagement;

    [DataContract]
    public class StartReplicationSessionDetails : IRenderableAsProperties
    {
        /// <summary>
        /// Most parameters share their property names, so each assignment needs the this. qualifier
        /// to reach the property. Without it, ClusterId = ClusterId would assign the parameter to
        /// itself and leave the property null.
        /// </summary>
        public StartReplicationSessionDetails(string ClusterId, string VmId, string VmName, string VmSystemId, string HostName, string HostLabel, string HostId, HostType hostType, HostOperatingSystemType hostOperatingSystemType, ReplicationOpenMode openMode, DateTime operationStartTime, string replicationHostId)
        {
            this.ClusterId = ClusterId;
            this.VmId = VmId;
            this.VmName = VmName;
            this.VmSystemId = VmSystemId;
            this.HostName = HostName;
            this.HostLabel = HostLabel;
            this.HostId = HostId;
            this.HostType = hostType;
            this.HostOperatingSystemType = hostOperatingSystemType;
            // Assigned before ReplicationOpenMode even though its parameter comes last; the order
            // does not matter because the setters are independent.
            this.ReplicationHostId = replicationHostId;
            this.ReplicationOpenMode = openMode;
            this.SourceOperationStartTime = operationStartTime;
        }

        /// <summary>
        /// This constructor is used to make the instance XML serializable
        /// </summary>
        public StartReplicationSessionDetails()
        {
        }

        #region Public Properties

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VmId { get; set; }

        [DataMember]
        public string VmName { get; set; }

        [DataMember]
        public string VmSystemId { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public string ReplicationHostId { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }

        [DataMember]
        public ReplicationOpenMode ReplicationOpenMode { get; set; }

        [DataMember]
        public DateTime SourceOperationStartTime { get; set; }
        #endregion

        /// <summary>
        /// Each label is padded with spaces so the values line up in one column. A new property
        /// needs a matching line with padding here, or it will be missing from the text.
        /// </summary>
        public override string ToString()
        {
            return $"StartReplicationSessionDetails:{Environment.NewLine}ClusterId:                {ClusterId}{Environment.NewLine}VmId:                     {VmId}{Environment.NewLine}VmName:                   {VmName}{Environment.NewLine}VmSystemId:               {VmSystemId}{Environment.NewLine}HostName:                 {HostName}{Environment.NewLine}HostLabel:                {HostLabel}{Environment.NewLine}HostId:                   {HostId}{Environment.NewLine}HostType:                 {HostType}{Environment.NewLine}ReplicationHostId:        {ReplicationHostId}{Environment.NewLine}HostOperatingSystemType:  {HostOperatingSystemType}{Environment.NewLine}ReplicationOpenMode:      {ReplicationOpenMode}{Environment.NewLine}SourceOperationStartTime: {SourceOperationStartTime}";
        }

        /// <summary>
        /// Writes through the indexer, so keys already in props are overwritten rather than causing
        /// an error. The enums and the DateTime are stored as their own types, not as strings.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(ClusterId)] = this.ClusterId;
            props[nameof(VmId)] = this.VmId;
            props[nameof(VmName)] = this.VmName;
            props[nameof(VmSystemId)] = this.VmSystemId;
            props[nameof(HostName)] = this.HostName;
            props[nameof(HostLabel)] = this.HostLabel;
            props[nameof(HostId)] = this.HostId;
            props[nameof(HostType)] = this.HostType;
            props[nameof(ReplicationHostId)] = this.ReplicationHostId;
            props[nameof(HostOperatingSystemType)] = this.HostOperatingSystemType;
            props[nameof(ReplicationOpenMode)] = this.ReplicationOpenMode;
            props[nameof(SourceOperationStartTime)] = this.SourceOperationStartTime;
        }
    }
}
