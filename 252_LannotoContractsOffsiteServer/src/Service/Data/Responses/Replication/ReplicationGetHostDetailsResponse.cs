/*
 * Answers a host details query. It reports the host's name, address, display name, host type,
 * operating system type, and whether replication is supported and its data connection established.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationGetHostDetailsResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        /// <summary>
        /// Several parameters share their property's name, so the assignments use this to reach the
        /// property. None of the values is checked.
        /// </summary>
        public ReplicationGetHostDetailsResponse(string HostName, string HostAddress, string DisplayName, HostType hostType, HostOperatingSystemType hostOperatingSystemType, bool ReplicationSupported)
        {
            this.HostName = HostName;
            this.HostAddress = HostAddress;
            this.DisplayName = DisplayName;
            this.HostType = hostType;
            this.HostOperatingSystemType = hostOperatingSystemType;
            this.ReplicationSupported = ReplicationSupported;
        }

        public ReplicationGetHostDetailsResponse()
        {
        }

        public ReplicationGetHostDetailsResponse(Exception ex) : base(ex)
        {
        }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }
        
        [DataMember]
        public bool ReplicationSupported { get; set; }

        /// <summary>
        /// No constructor sets this flag, so it stays false unless assigned after construction.
        /// </summary>
        [DataMember]
        public bool ReplicationDataConnectionEstablished { get; set; }
    }
}
