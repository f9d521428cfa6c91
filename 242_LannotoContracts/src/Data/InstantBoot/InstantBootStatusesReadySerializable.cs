/*
 * Wire form of the instant boot statuses: the same string-keyed dictionary of InstantBootData,
 * named Data.
 */
namespace Lannoto.Contracts.Data.InstantBoot
{
    using System.Runtime.Serialization;
    using System.Collections.Generic;

    [DataContract]
    public class InstantBootStatusesReadySerializable
    {
        [DataMember]
        public Dictionary<string, InstantBootData> Data { get; set; }
    }
}
