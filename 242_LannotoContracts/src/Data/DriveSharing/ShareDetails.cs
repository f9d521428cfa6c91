/*
 * Data contract that carries one share's identifier, the path and credentials it is shared under,
 * and a flag for keeping those credentials.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.DriveSharing
{
    [DataContract]
    public class ShareDetails
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string SharedAsPath { get; set; }

        [DataMember]
        public NetworkCredential SharedAsCredentials { get; set; }

        [DataMember]
        public bool SaveCredentials { get; set; }
    }
}
