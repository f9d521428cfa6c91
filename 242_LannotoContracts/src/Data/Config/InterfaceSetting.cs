/*
 * Identifiable network interface setting: the ports to listen on, the connection limit and an IP
 * whitelist.
 */
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class InterfaceSetting : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Description { get; set; }        

        [DataMember]
        public List<int> ListenPorts { get; set; }

        [DataMember]
        public int MaxConnections { get; set; }

        /// <summary>
        /// Any IEnumerable can be assigned here, but it must be a serializable type for transfer.
        /// </summary>
        [DataMember]
        public IEnumerable<string> IpAddressWhitelist { get; set; }

        /// <summary>
        /// Shows the description, which may be null.
        /// </summary>
        public override string ToString()
        {
            return Description;
        }
    }
}
