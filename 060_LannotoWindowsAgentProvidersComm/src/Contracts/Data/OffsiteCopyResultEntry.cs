/*
 * Result of an offsite copy: a total tracked size and the list of available versions, each with
 * its key check value.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Data
{
    [DataContract]
    public class OffsiteCopyResultEntry : ResultEntry
    {
        [DataMember]
        public long TotalTrackedSize;

        [DataMember]
        public List<AosVersionDetails> AvailableAosVersions;
    }
}
