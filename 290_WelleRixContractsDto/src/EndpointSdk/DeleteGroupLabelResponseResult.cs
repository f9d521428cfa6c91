/*
 * Reports one group label's delete outcome. The delete-group-labels response carries a list of
 * these.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class DeleteGroupLabelResponseResult
    {
        [DataMember]
        public GroupLabelIdentifier GroupLabelIdentifier { get; set; }

        [DataMember]
        public DeleteGroupLabelResult DeleteGroupLabelResult { get; set; }
    }
}
