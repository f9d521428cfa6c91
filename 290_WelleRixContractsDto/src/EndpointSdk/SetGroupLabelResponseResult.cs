using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    /// <summary>
    /// A per-label outcome of a set, keyed by the label identifier it answers.
    /// </summary>
    [DataContract]
    public class SetGroupLabelResponseResult
    {
        [DataMember]
        public GroupLabelIdentifier GroupLabelIdentifier { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public SetGroupLabelResult SetGroupLabelResult { get; set; }
    }
}
