/*
 * Data-contract record of an id, an address, a port and an auto-renew-disabled flag. All four
 * properties are serialized as data members.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Providers.Deduplication.Service
{
    [Serializable]
    [DataContract]
    public class ConfigDetails
    {
        [DataMember] public string Id { get; set; }

        [DataMember] public string Address { get; set; }

        [DataMember] public int Port { get; set; }

        [DataMember] public bool AutoRenewDisabled { get; set; }
    }
}
