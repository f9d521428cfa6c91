/*
 * Serializable result of an update check: the latest version, download and change-log URLs, HTML
 * for a modal, and whether an update exists and whether to announce it.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.Updates
{
    [DataContract]
    public class CheckForUpdateDetails
    {
        [DataMember]
        public string LatestVersion { get; set; }

        [DataMember]
        public string DownloadURL { get; set; }

        [DataMember]
        public string ChangeLogURL { get; set; }

        [DataMember]
        public string ModalHTML { get; set; }

        [DataMember]
        public bool NotifyUpdate { get; set; }

        [DataMember]
        public bool UpdateAvailable { get; set; }
    }
}
