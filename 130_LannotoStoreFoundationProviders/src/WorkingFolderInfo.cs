using System;
using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Providers
{
    /// <summary>
    /// What a working folder remembers between sessions: the backup it last completed.
    /// </summary>
    [DataContract]
    public class WorkingFolderInfo
    {
        [DataMember]
        public Guid LastSuccessfulBackupId;
    }
}
