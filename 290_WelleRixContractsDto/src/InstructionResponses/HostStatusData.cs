/*
 * Data contract record pairing a host identifier with an integer availability status code.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class HostStatusData
    {
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public int AvailablityStatus { get; set; }
    }
}
