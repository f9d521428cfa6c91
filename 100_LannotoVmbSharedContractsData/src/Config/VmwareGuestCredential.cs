/*
 * Serializable data contract pairing a username and password under an ID; all three string
 * properties are data members, and ID fulfils IIdentifiable.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class VmwareGuestCredential : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
