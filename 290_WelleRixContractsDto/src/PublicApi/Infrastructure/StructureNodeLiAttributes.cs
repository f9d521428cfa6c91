/*
 * Holds the title and class strings attached to a structure node through Node.Li_attr.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class StructureNodeLiAttributes
    {
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Class { get; set; }
    }
}
