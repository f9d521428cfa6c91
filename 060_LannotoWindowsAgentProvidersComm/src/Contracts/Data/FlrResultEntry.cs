/*
 * Restore result that adds counts of restored files and directories, and per-disk results, to the
 * restore entry.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Data
{
    [DataContract]
    public class FlrResultEntry : RestoreResultEntry
    {
        public FlrResultEntry()
        {
            // Starts with an empty disk list so code can add results without a null check;
            // DataContractSerializer does not run constructors, so a deserialized entry may still
            // hold null.
            DiskResults = new List<DiskResult>();
        }

        [DataMember]
        public int RestoredFiles;

        [DataMember]
        public int RestoredDirectories;

        [DataMember]
        public List<DiskResult> DiskResults;
    }
}
