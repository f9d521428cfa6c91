/*
 * Wraps one text string as a serializable data contract.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Configuration
{
    [DataContract]
    public class UniqueTextBrief
    {
        [DataMember]
        public string Text { get; set; }
    }
}
