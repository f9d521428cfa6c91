/*
 * Data-contract holder pairing a list of realm Guids with an AutoResetEvent. Both properties are
 * data members and start null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;

namespace Lannoto.Providers.Deduplication.Service
{
    [Serializable]
    [DataContract]
    public class PendingRebuildRequired
    {
        [DataMember] public List<Guid> RealmIds { get; set; }

        [DataMember] public AutoResetEvent AutoResetEvent { get; set; }
    }
}
