/*
 * Pairs an access key string with the DateTime at which it expires.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Endpoint
{
    [DataContract]
    public class EndpointAgentAccessKeyBrief
    {
        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public DateTime ExpiryTime { get; set; }
    }
}
