/*
 * Wraps an EntityBrief with four restriction flags, one per named area, and serializes them
 * together.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Entity
{
    [DataContract]
    public class EntityWithRestrictionsBrief
    {
        [DataMember]
        public EntityBrief Entity { get; set; }

        /// <summary>
        /// The flags default to false, so an entity with none of them set reads as unrestricted in
        /// every area.
        /// </summary>
        [DataMember]
        public bool RestrictedForSharepoint { get; set; }

        [DataMember]
        public bool RestrictedForMailbox { get; set; }

        [DataMember]
        public bool RestrictedForEndpoint { get; set; }

        [DataMember]
        public bool RestrictedForRentevan { get; set; }
    }
}
