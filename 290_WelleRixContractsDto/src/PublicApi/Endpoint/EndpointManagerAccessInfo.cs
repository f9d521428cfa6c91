/*
 * Reports the state of an endpoint manager access key: the key, whether it has expired, when it
 * expires, and flags for consumer replacement, linking and disconnection.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Endpoint
{
    [DataContract]
    public class EndpointManagerAccessInfo
    {
        [DataMember]
        public string AccessKey { get; set; }
        [DataMember]
        public bool Expired { get; set; }
        /// <summary>
        /// Nullable, so a key can be reported with no expiry time, while Expired is set on its own.
        /// </summary>
        [DataMember]
        public DateTime? ExpiryTime { get; set; }
        [DataMember]
        public bool ReplaceConsumer { get; set; }
        [DataMember]
        public bool EndpointManagerLinked { get; set; }
        [DataMember]
        public bool EndpointManagerDisconnected { get; set; }
    }
}
