/*
 * Holds an entity id together with a portal key or username and a password for that entity.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [DataContract]
    public class MspCredentialBrief
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string PortalKeyOrUsername { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
