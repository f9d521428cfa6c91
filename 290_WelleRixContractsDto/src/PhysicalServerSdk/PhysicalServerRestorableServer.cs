/*
 * Names a restorable server and lists its realms; Realms may be null or empty, because nothing
 * here fills it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerRestorableServer
    {
        [DataMember] public string ServerName { get; set; }
        [DataMember] public List<PhysicalServerRestorableRealm> Realms { get; set; }
    }
}
