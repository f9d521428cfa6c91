/*
 * Data contract holding an identifier and its creation and update timestamps, each marked for
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi
{
    [DataContract]
    public class BaseBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public DateTime CreateTimestamp { get; set; }

        [DataMember]
        public DateTime UpdateTimestamp { get; set; }
    }
}
