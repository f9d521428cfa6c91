/*
 * Result of an installer run for one host address: a success flag, free-text details and solution,
 * and an ErrorNotificationBrief.
 */
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class InstallerOutcomeBrief
    {
        [DataMember]
        public string HostAddress { get; set; }
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public string Details { get; set; }
        [DataMember]
        public string Solution { get; set; }
        [DataMember]
        public ErrorNotificationBrief Error { get; set; }
    };
}
