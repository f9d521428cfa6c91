/*
 * Serializable result holding a SortedList of long keys to long values, ordered by key, plus the
 * current file identifier.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Data.VSS
{
    [DataContract]
    public class CbtChangesResult
    {
        [DataMember] public SortedList<long, long> CbtChanges { get; set; }

        [DataMember] public string CurrentFileId { get; set; }
    }
}
