/*
 * Username and password pair for a VMware guest, with an ID supplied through IIdentifiable.
 */
using Lannoto.Contracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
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
