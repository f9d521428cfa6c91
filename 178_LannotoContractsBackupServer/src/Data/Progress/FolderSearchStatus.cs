/*
 * Carries the folder being searched, the search state and a flag as a data-contract message.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Progress
{
    [DataContract]
    public class FolderSearchStatus
    {
        [DataMember]
        public string CurrentFolder { get; set; }

        [DataMember]
        public FolderSearchState State { get; set; }

        [DataMember]
        public bool Flag { get; set; }
    }
}
