/*
 * Identifiable stored credential for a target that is either a host id or localhost, with a
 * last-used time.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class LannotoUser : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// Holds a host id, or a value that stands for the local machine.
        /// </summary>
        [DataMember]
        public string HostIdOrLocalhost { get; set; }

        [DataMember]
        public Lannoto.Vmb.SharedContracts.Data.Config.Credential Credentials { get; set; }

        [DataMember]
        public DateTime LastUsed { get; set; }
    }
}
