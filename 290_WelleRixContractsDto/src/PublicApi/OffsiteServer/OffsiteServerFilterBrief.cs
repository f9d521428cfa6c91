using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.OffsiteServer
{
    /// <summary>
    /// Filter for fetching offsite servers; both members are plain strings and either may be null.
    /// </summary>
    [DataContract]
    public class OffsiteServerFilterBrief
    {
        /// <summary>
        /// Refers to entity ID of whose Offsite server is to be fetched
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Display name to match alongside or instead of the entity Id.
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }
    }
}
