/*
 * Carries an entity id, a key or username, and a password as a serializable contract.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto 
{
    [DataContract]
    public class MspCredentialBrief
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string PortalKeyOrUsername { get; set; }

        /// <summary>
        /// Password is a plain string member and is serialized like every other field.
        /// </summary>
        [DataMember]
        public string Password { get; set; }
    }
}
