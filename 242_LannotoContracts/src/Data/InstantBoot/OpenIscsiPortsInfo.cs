/*
 * Wraps a list of open iSCSI ports. The constructor creates the list empty, so entries can be
 * added at once.
 */
namespace Lannoto.Contracts.Data.InstantBoot
{
    using Messages;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class OpenIscsiPortsInfo
    {
        public OpenIscsiPortsInfo()
        {
            OpenIscsiPorts = new List<OpenIscsiPort>();
        }

        /// <summary>
        /// A deserializer that skips constructors leaves this null when the data has no list.
        /// </summary>
        [DataMember]
        public List<OpenIscsiPort> OpenIscsiPorts { get; set; }
    }
}
