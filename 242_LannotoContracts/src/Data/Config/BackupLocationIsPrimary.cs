using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class BackupLocationIsPrimary
    {
        /// <summary>
        /// Backup Location
        /// </summary>
        [DataMember]
        public LocalBackupLocation BackupLocation { get; set; }

        /// <summary>
        /// Is a primary 
        /// </summary>
        [DataMember]
        public bool IsPrimary { get; set; }

        /// <summary>
        /// Initialises IsPrimary to true
        /// </summary>
        public BackupLocationIsPrimary()
        {
            // A new instance counts as primary unless the caller sets IsPrimary to false. The
            // DataContractSerializer skips this constructor, so a received instance takes its flag
            // from the sent data, defaulting to false when absent.
            IsPrimary = true;
        }
    }
}
